/*
 * Roll-back request body naming a version and a confirmation flag. Both are value types, so the
 * null-ignore setting cannot omit them.
 */
using Newtonsoft.Json;

namespace Lornetec.HttpListener.Create.Transport;

public interface IFirmRollBackRequest
{
    [JsonProperty("confirmed", NullValueHandling = NullValueHandling.Ignore)]
    bool Confirmed { get; set; }

    [JsonProperty("version", NullValueHandling = NullValueHandling.Ignore)]
    double Version { get; set; }
}
