#nullable disable
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Lornetec.HttpListener.Create.Transport;

/// <summary>
/// One upgrade that has happened to a kept document since it was dressed.
/// </summary>
public interface IMigration
{
    /// <summary>
    /// A double is never null, so Before is always written, even at 0; the Ignore setting only
    /// drops nulls.
    /// </summary>
    [JsonProperty("before", NullValueHandling = NullValueHandling.Ignore)]
    double Before { get; set; }

    /// <summary>
    /// The field the change was made to.
    /// </summary>
    [JsonProperty("field", NullValueHandling = NullValueHandling.Ignore)]
    string Field { get; set; }

    /// <summary>
    /// The answers the question had then and has now, by value.
    /// </summary>
    [JsonProperty("map", NullValueHandling = NullValueHandling.Ignore)]
    Dictionary<string, string> Map { get; set; }
}
