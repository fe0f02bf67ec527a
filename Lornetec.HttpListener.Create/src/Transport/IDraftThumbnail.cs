/*
 * Holds a drawn thumbnail as base64 PNG text, the time it was drawn as a string, and an
 * EDraftThumbnailState.
 */
using Newtonsoft.Json;

namespace Lornetec.HttpListener.Create.Transport;

public interface IDraftThumbnail
{
    [JsonProperty("drawnAt", NullValueHandling = NullValueHandling.Ignore)]
    string DrawnAt { get; set; }

    [JsonProperty("pngBase64", NullValueHandling = NullValueHandling.Ignore)]
    string PngBase64 { get; set; }

    [JsonProperty("state", NullValueHandling = NullValueHandling.Ignore)]
    EDraftThumbnailState State { get; set; }
}
