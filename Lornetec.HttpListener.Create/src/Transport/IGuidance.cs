/*
 * A guidance entry holding an id, its text and a list of field strings, each left out of output
 * when null.
 */
using Newtonsoft.Json;

namespace Lornetec.HttpListener.Create.Transport;

public interface IGuidance
{
    [JsonProperty("fields", NullValueHandling = NullValueHandling.Ignore)]
    List<string> Fields { get; set; }

    [JsonProperty("id", NullValueHandling = NullValueHandling.Ignore)]
    string Id { get; set; }

    [JsonProperty("text", NullValueHandling = NullValueHandling.Ignore)]
    string Text { get; set; }
}
