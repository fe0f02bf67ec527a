/*
 * Describes a segment of wording as JSON, pairing a kind string with the segment's text.
 */
using Newtonsoft.Json;

namespace Lornetec.HttpListener.Create.Transport
{
    public interface IWordingSegment
    {
        [JsonProperty("kind", NullValueHandling = NullValueHandling.Ignore)]
        string Kind { get; set; }

        [JsonProperty("text", NullValueHandling = NullValueHandling.Ignore)]
        string Text { get; set; }
    }
}
