/*
 * Outcome returned for a submission: action, id, kind and template id, plus an optional
 * restored-draft flag and version.
 */
using Newtonsoft.Json;

namespace Lornetec.HttpListener.Create.Transport
{
    public interface ISubmissionResult {
        [JsonProperty("action", NullValueHandling=NullValueHandling.Ignore)]
        string Action { get; set; }
        /// <summary>
        /// DraftRestored and Version are nullable, so when unset they are dropped from the JSON
        /// instead of being sent as false or 0.
        /// </summary>
        [JsonProperty("draftRestored", NullValueHandling=NullValueHandling.Ignore)]
        bool? DraftRestored { get; set; }
        [JsonProperty("id", NullValueHandling=NullValueHandling.Ignore)]
        string Id { get; set; }
        [JsonProperty("kind", NullValueHandling=NullValueHandling.Ignore)]
        string Kind { get; set; }
        [JsonProperty("templateId", NullValueHandling=NullValueHandling.Ignore)]
        string TemplateId { get; set; }
        [JsonProperty("version", NullValueHandling=NullValueHandling.Ignore)]
        double? Version { get; set; }
    }
}
