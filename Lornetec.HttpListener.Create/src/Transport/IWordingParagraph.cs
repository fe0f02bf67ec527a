/*
 * Describes a wording paragraph as JSON: block fields, a numeric kind and its inline pieces in
 * order.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Lornetec.HttpListener.Create.Transport
{
    public interface IWordingParagraph
    {
        [JsonProperty("block", NullValueHandling = NullValueHandling.Ignore)]
        string Block { get; set; }

        [JsonProperty("blockLabel", NullValueHandling = NullValueHandling.Ignore)]
        string BlockLabel { get; set; }

        [JsonProperty("inlines", NullValueHandling = NullValueHandling.Ignore)]
        List<IWordingInline> Inlines { get; set; }

        /// <summary>
        /// Kind is a non-nullable double, so the ignore-null setting never drops it when
        /// serializing.
        /// </summary>
        [JsonProperty("kind", NullValueHandling = NullValueHandling.Ignore)]
        double Kind { get; set; }
    }
}
