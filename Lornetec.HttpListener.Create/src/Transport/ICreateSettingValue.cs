/*
 * Holds one setting as a key/value pair of strings; a null Value drops the "value" key from the
 * JSON.
 */
using Newtonsoft.Json;

namespace Lornetec.HttpListener.Create.Transport;

public interface ICreateSettingValue
{
    [JsonProperty("key", NullValueHandling = NullValueHandling.Ignore)]
    string Key { get; set; }

    [JsonProperty("value", NullValueHandling = NullValueHandling.Ignore)]
    string Value { get; set; }
}
