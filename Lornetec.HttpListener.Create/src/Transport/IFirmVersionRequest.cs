/*
 * Request body naming a single version as a JSON number held in a double.
 */
using Newtonsoft.Json;

namespace Lornetec.HttpListener.Create.Transport;

public interface IFirmVersionRequest
{
    [JsonProperty("version", NullValueHandling = NullValueHandling.Ignore)]
    double Version { get; set; }
}
