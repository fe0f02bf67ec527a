/*
 * Asks for a thumbnail by id and version; Small and Version are non-nullable, so both are always
 * present in written JSON.
 */
using Newtonsoft.Json;

namespace Lornetec.HttpListener.Create.Transport
{
    public interface IThumbnailRef {
        [JsonProperty("id", NullValueHandling=NullValueHandling.Ignore)]
        string Id { get; set; }
        [JsonProperty("small", NullValueHandling=NullValueHandling.Ignore)]
        bool Small { get; set; }
        [JsonProperty("version", NullValueHandling=NullValueHandling.Ignore)]
        double Version { get; set; }
    }
}
