/*
 * One step in a submission's history: when it happened, who took it and an optional note, all
 * stored as strings.
 */
using Newtonsoft.Json;

namespace Lornetec.HttpListener.Create.Transport
{
    public interface ISubmissionStep {
        [JsonProperty("at", NullValueHandling=NullValueHandling.Ignore)]
        string At { get; set; }
        [JsonProperty("by", NullValueHandling=NullValueHandling.Ignore)]
        string By { get; set; }
        [JsonProperty("note", NullValueHandling=NullValueHandling.Ignore)]
        string Note { get; set; }
    }
}
