/*
 * Describes a format with a numeric confidence and the evidence behind it, with further guesses in
 * Also, each with its own confidence.
 */
#nullable disable
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Lornetec.HttpListener.Create.Transport;

/// <summary>
/// A format and how sure we are of it.
/// </summary>
public interface IMigrationFormat
{
    [JsonProperty("also", NullValueHandling = NullValueHandling.Ignore)]
    List<IMigrationFormatGuess> Also { get; set; }

    /// <summary>
    /// A double, so it is written even when 0; nothing here enforces a range.
    /// </summary>
    [JsonProperty("confidence", NullValueHandling = NullValueHandling.Ignore)]
    double Confidence { get; set; }

    [JsonProperty("evidence", NullValueHandling = NullValueHandling.Ignore)]
    List<string> Evidence { get; set; }

    [JsonProperty("id", NullValueHandling = NullValueHandling.Ignore)]
    string Id { get; set; }

    [JsonProperty("label", NullValueHandling = NullValueHandling.Ignore)]
    string Label { get; set; }
}
