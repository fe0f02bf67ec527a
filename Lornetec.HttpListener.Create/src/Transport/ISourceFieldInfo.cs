/*
 * Name, label and type of a source field, each a string that is omitted from the JSON when null.
 */
using Newtonsoft.Json;

namespace Lornetec.HttpListener.Create.Transport
{
    public interface ISourceFieldInfo {
        [JsonProperty("label", NullValueHandling=NullValueHandling.Ignore)]
        string Label { get; set; }
        [JsonProperty("name", NullValueHandling=NullValueHandling.Ignore)]
        string Name { get; set; }
        [JsonProperty("type", NullValueHandling=NullValueHandling.Ignore)]
        string Type { get; set; }
    }
}
