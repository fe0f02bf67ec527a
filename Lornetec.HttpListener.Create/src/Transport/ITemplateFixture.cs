/*
 * A named test fixture for a template: given answers and clauses, a matter string, lists named
 * expect, absent and regions, and an optional opensCleanly flag.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Lornetec.HttpListener.Create.Transport
{
    public interface ITemplateFixture {
        [JsonProperty("absent", NullValueHandling=NullValueHandling.Ignore)]
        List<string> Absent { get; set; }
        /// <summary>
        /// Answers is written as a JSON object whose property names are the dictionary keys and
        /// whose values are strings.
        /// </summary>
        [JsonProperty("answers", NullValueHandling=NullValueHandling.Ignore)]
        Dictionary<string, string> Answers { get; set; }
        [JsonProperty("clauses", NullValueHandling=NullValueHandling.Ignore)]
        List<string> Clauses { get; set; }
        [JsonProperty("expect", NullValueHandling=NullValueHandling.Ignore)]
        List<string> Expect { get; set; }
        [JsonProperty("matter", NullValueHandling=NullValueHandling.Ignore)]
        string Matter { get; set; }
        [JsonProperty("name", NullValueHandling=NullValueHandling.Ignore)]
        string Name { get; set; }
        [JsonProperty("opensCleanly", NullValueHandling=NullValueHandling.Ignore)]
        bool? OpensCleanly { get; set; }
        [JsonProperty("regions", NullValueHandling=NullValueHandling.Ignore)]
        List<string> Regions { get; set; }
    }
}
