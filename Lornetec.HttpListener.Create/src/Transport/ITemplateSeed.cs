/*
 * Seed reference with an id, a numeric version and a fingerprint string; the version is always
 * written because a double cannot be null.
 */
using Newtonsoft.Json;

namespace Lornetec.HttpListener.Create.Transport
{
    public interface ITemplateSeed {
        [JsonProperty("fingerprint", NullValueHandling=NullValueHandling.Ignore)]
        string Fingerprint { get; set; }
        [JsonProperty("id", NullValueHandling=NullValueHandling.Ignore)]
        string Id { get; set; }
        [JsonProperty("version", NullValueHandling=NullValueHandling.Ignore)]
        double Version { get; set; }
    }
}
