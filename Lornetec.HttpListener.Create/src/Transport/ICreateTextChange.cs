/*
 * Carries one text setting change as an ECreateTextSetting key and its new string value.
 */
using Newtonsoft.Json;

namespace Lornetec.HttpListener.Create.Transport;

public interface ICreateTextChange
{
    [JsonProperty("key", NullValueHandling = NullValueHandling.Ignore)]
    ECreateTextSetting Key { get; set; }

    [JsonProperty("value", NullValueHandling = NullValueHandling.Ignore)]
    string Value { get; set; }
}
