/*
 * Carries a numeric current value, a list of ICreateFoundPlace entries, two flags and a
 * switchedFrom string as one JSON object.
 */
namespace Lornetec.HttpListener.Create.Transport;

using System.Collections.Generic;
using Newtonsoft.Json;

public interface ICreateFirmLibrary
{
    [JsonProperty("current", NullValueHandling = NullValueHandling.Ignore)]
    double? Current { get; set; }

    /// <summary>
    /// A null Found list is left out of the JSON, while an empty list is still written as [].
    /// </summary>
    [JsonProperty("found", NullValueHandling = NullValueHandling.Ignore)]
    List<ICreateFoundPlace>? Found { get; set; }

    /// <summary>
    /// Both bool flags are non-nullable, so they are always written, even when false.
    /// </summary>
    [JsonProperty("localOnly", NullValueHandling = NullValueHandling.Ignore)]
    bool LocalOnly { get; set; }

    [JsonProperty("looking", NullValueHandling = NullValueHandling.Ignore)]
    bool Looking { get; set; }

    [JsonProperty("switchedFrom", NullValueHandling = NullValueHandling.Ignore)]
    string? SwitchedFrom { get; set; }
}
