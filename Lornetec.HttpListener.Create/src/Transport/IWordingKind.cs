/*
 * Describes a wording kind as JSON, with a label and a properties value held as a single string.
 */
using Newtonsoft.Json;

namespace Lornetec.HttpListener.Create.Transport
{
    public interface IWordingKind
    {
        [JsonProperty("label", NullValueHandling = NullValueHandling.Ignore)]
        string Label { get; set; }

        [JsonProperty("properties", NullValueHandling = NullValueHandling.Ignore)]
        string Properties { get; set; }
    }
}
