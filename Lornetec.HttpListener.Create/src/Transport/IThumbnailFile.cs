/*
 * Wraps a thumbnail image sent as a base64-encoded PNG string.
 */
using Newtonsoft.Json;

namespace Lornetec.HttpListener.Create.Transport
{
    public interface IThumbnailFile {
        [JsonProperty("pngBase64", NullValueHandling=NullValueHandling.Ignore)]
        string PngBase64 { get; set; }
    }
}
