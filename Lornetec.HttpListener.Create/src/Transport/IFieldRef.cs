/*
 * Refers to a field by Field and Id; null strings are omitted from written JSON.
 */
using Newtonsoft.Json;

namespace Lornetec.HttpListener.Create.Transport;

public interface IFieldRef
{
    [JsonProperty("field", NullValueHandling = NullValueHandling.Ignore)]
    string Field { get; set; }

    [JsonProperty("id", NullValueHandling = NullValueHandling.Ignore)]
    string Id { get; set; }
}
