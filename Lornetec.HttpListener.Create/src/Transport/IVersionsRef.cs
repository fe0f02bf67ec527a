/*
 * Describes a JSON reference to one id across a span of versions, bounded by numeric "from" and
 * "to" values.
 */
using System.Linq;
using Newtonsoft.Json;

namespace Lornetec.HttpListener.Create.Transport
{
    public interface IVersionsRef
    {
        [JsonProperty("from", NullValueHandling = NullValueHandling.Ignore)]
        double From { get; set; }

        [JsonProperty("id", NullValueHandling = NullValueHandling.Ignore)]
        string Id { get; set; }

        [JsonProperty("to", NullValueHandling = NullValueHandling.Ignore)]
        double To { get; set; }
    }
}
