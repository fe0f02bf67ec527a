/*
 * Binds a setting's key and value strings to JSON together with an ECreateSettingSource enum; a
 * null key or value is omitted, while Source is always written.
 */
namespace Lornetec.HttpListener.Create.Transport;

using Newtonsoft.Json;

public interface ICreateEffectiveSetting
{
    [JsonProperty("key", NullValueHandling = NullValueHandling.Ignore)]
    string? Key { get; set; }

    [JsonProperty("source", NullValueHandling = NullValueHandling.Ignore)]
    ECreateSettingSource Source { get; set; }

    [JsonProperty("value", NullValueHandling = NullValueHandling.Ignore)]
    string? Value { get; set; }
}
