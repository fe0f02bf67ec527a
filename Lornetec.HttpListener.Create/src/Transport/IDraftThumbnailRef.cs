/*
 * Requests a draft thumbnail by id. The nullable Now flag is omitted when null, while the bool
 * Small is always written.
 */
using Newtonsoft.Json;

namespace Lornetec.HttpListener.Create.Transport;

public interface IDraftThumbnailRef
{
    [JsonProperty("id", NullValueHandling = NullValueHandling.Ignore)]
    string Id { get; set; }

    [JsonProperty("now", NullValueHandling = NullValueHandling.Ignore)]
    bool? Now { get; set; }

    [JsonProperty("small", NullValueHandling = NullValueHandling.Ignore)]
    bool Small { get; set; }
}
