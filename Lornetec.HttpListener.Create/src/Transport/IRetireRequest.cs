/*
 * Request body with the id to retire and, optionally, the id that supersedes it; null values are
 * left out of the JSON.
 */
using Newtonsoft.Json;

namespace Lornetec.HttpListener.Create.Transport
{
    public interface IRetireRequest {
        [JsonProperty("id", NullValueHandling=NullValueHandling.Ignore)]
        string Id { get; set; }
        [JsonProperty("supersededBy", NullValueHandling=NullValueHandling.Ignore)]
        string SupersededBy { get; set; }
    }
}
