/*
 * Sign-off record for a seed offer: when, by whom, its scope and its status, all kept as strings
 * with no date type for At.
 */
using Newtonsoft.Json;

namespace Lornetec.HttpListener.Create.Transport
{
    public interface ISeedSignOff {
        [JsonProperty("at", NullValueHandling=NullValueHandling.Ignore)]
        string At { get; set; }
        [JsonProperty("by", NullValueHandling=NullValueHandling.Ignore)]
        string By { get; set; }
        [JsonProperty("scope", NullValueHandling=NullValueHandling.Ignore)]
        string Scope { get; set; }
        [JsonProperty("status", NullValueHandling=NullValueHandling.Ignore)]
        string Status { get; set; }
    }
}
