/*
 * Publication record for a version: who published it and when, who approved it and when, notes,
 * and a gate value.
 */
using Newtonsoft.Json;

namespace Lornetec.HttpListener.Create.Transport
{
    public interface IVersionPublished {
        [JsonProperty("approvedAt", NullValueHandling=NullValueHandling.Ignore)]
        string ApprovedAt { get; set; }
        [JsonProperty("approvedBy", NullValueHandling=NullValueHandling.Ignore)]
        string ApprovedBy { get; set; }
        [JsonProperty("at", NullValueHandling=NullValueHandling.Ignore)]
        string At { get; set; }
        [JsonProperty("by", NullValueHandling=NullValueHandling.Ignore)]
        string By { get; set; }
        /// <summary>
        /// Gate is an untyped object, so any JSON value is kept as read, while the four people and
        /// time fields are plain strings.
        /// </summary>
        [JsonProperty("gate", NullValueHandling=NullValueHandling.Ignore)]
        object Gate { get; set; }
        [JsonProperty("notes", NullValueHandling=NullValueHandling.Ignore)]
        string Notes { get; set; }
    }
}
