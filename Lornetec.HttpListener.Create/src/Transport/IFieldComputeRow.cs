/*
 * Describes one row of a computation table: a Value with three optional match members, AtLeast,
 * Equals and When.
 */
using Newtonsoft.Json;

namespace Lornetec.HttpListener.Create.Transport;

public interface IFieldComputeRow
{
    [JsonProperty("atLeast", NullValueHandling = NullValueHandling.Ignore)]
    double? AtLeast { get; set; }

    /// <summary>
    /// Equals is a string property mapped to the JSON key equals. It is separate from the object
    /// equality method.
    /// </summary>
    [JsonProperty("equals", NullValueHandling = NullValueHandling.Ignore)]
    string Equals { get; set; }

    [JsonProperty("value", NullValueHandling = NullValueHandling.Ignore)]
    string Value { get; set; }

    [JsonProperty("when", NullValueHandling = NullValueHandling.Ignore)]
    ICondition When { get; set; }
}
