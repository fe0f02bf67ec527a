/*
 * A span given by start and length plus a typedStart offset; all three are doubles, always
 * written, and read as 0 when missing.
 */
using Newtonsoft.Json;

namespace Lornetec.HttpListener.Create.Transport
{
    public interface ITypedSpan {
        [JsonProperty("length", NullValueHandling=NullValueHandling.Ignore)]
        double Length { get; set; }
        [JsonProperty("start", NullValueHandling=NullValueHandling.Ignore)]
        double Start { get; set; }
        [JsonProperty("typedStart", NullValueHandling=NullValueHandling.Ignore)]
        double TypedStart { get; set; }
    }
}
