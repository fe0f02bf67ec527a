/*
 * Request body for a submit step: the action, the target id, and optional gate reason, notes,
 * supersededBy and mustUpdate text.
 */
using Newtonsoft.Json;

namespace Lornetec.HttpListener.Create.Transport
{
    public interface ISubmitRequest {
        [JsonProperty("action", NullValueHandling=NullValueHandling.Ignore)]
        string Action { get; set; }
        [JsonProperty("gateReason", NullValueHandling=NullValueHandling.Ignore)]
        string GateReason { get; set; }
        [JsonProperty("id", NullValueHandling=NullValueHandling.Ignore)]
        string Id { get; set; }
        /// <summary>
        /// MustUpdate is a string here, while ITemplateForm holds mustUpdate as an IMustUpdate
        /// object under the same JSON key.
        /// </summary>
        [JsonProperty("mustUpdate", NullValueHandling=NullValueHandling.Ignore)]
        string MustUpdate { get; set; }
        [JsonProperty("notes", NullValueHandling=NullValueHandling.Ignore)]
        string Notes { get; set; }
        [JsonProperty("supersededBy", NullValueHandling=NullValueHandling.Ignore)]
        string SupersededBy { get; set; }
    }
}
