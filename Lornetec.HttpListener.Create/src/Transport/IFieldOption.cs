/*
 * Describes one field option as a code paired with a label; null strings are omitted.
 */
using Newtonsoft.Json;

namespace Lornetec.HttpListener.Create.Transport;

public interface IFieldOption
{
    [JsonProperty("code", NullValueHandling = NullValueHandling.Ignore)]
    string Code { get; set; }

    [JsonProperty("label", NullValueHandling = NullValueHandling.Ignore)]
    string Label { get; set; }
}
