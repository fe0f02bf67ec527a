/*
 * Gives the JSON shape of a form group as an id and a label, both omitted when null.
 */
using Newtonsoft.Json;

namespace Lornetec.HttpListener.Create.Transport;

public interface IFormGroup
{
    [JsonProperty("id", NullValueHandling = NullValueHandling.Ignore)]
    string Id { get; set; }

    [JsonProperty("label", NullValueHandling = NullValueHandling.Ignore)]
    string Label { get; set; }
}
