/*
 * One companion template listed with a form, with its label, ordering, and flags for whether it is
 * offered or repeatable.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Lornetec.HttpListener.Create.Transport
{
    public interface ITemplateCompanion {
        [JsonProperty("label", NullValueHandling=NullValueHandling.Ignore)]
        string Label { get; set; }
        [JsonProperty("offered", NullValueHandling=NullValueHandling.Ignore)]
        bool? Offered { get; set; }
        /// <summary>
        /// Order is a non-nullable double, so it is always written and a missing key reads as 0.
        /// </summary>
        [JsonProperty("order", NullValueHandling=NullValueHandling.Ignore)]
        double Order { get; set; }
        /// <summary>
        /// PerCopy is a JSON array of strings, absent rather than empty when null.
        /// </summary>
        [JsonProperty("perCopy", NullValueHandling=NullValueHandling.Ignore)]
        List<string> PerCopy { get; set; }
        [JsonProperty("repeatable", NullValueHandling=NullValueHandling.Ignore)]
        bool? Repeatable { get; set; }
        [JsonProperty("template", NullValueHandling=NullValueHandling.Ignore)]
        string Template { get; set; }
    }
}
