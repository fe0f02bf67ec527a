/*
 * Publish request body holding the settings to publish and a confirmation flag. Confirmed is a
 * non-nullable bool, so false is still serialized.
 */
using Newtonsoft.Json;

namespace Lornetec.HttpListener.Create.Transport;

public interface IFirmPublishRequest
{
    [JsonProperty("confirmed", NullValueHandling = NullValueHandling.Ignore)]
    bool Confirmed { get; set; }

    [JsonProperty("settings", NullValueHandling = NullValueHandling.Ignore)]
    IFirmSettings Settings { get; set; }
}
