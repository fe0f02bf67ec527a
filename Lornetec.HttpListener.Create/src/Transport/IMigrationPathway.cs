/*
 * Gives the route to a finished form: a Kind, a Summary, Steps as a list of text kept in list
 * order when serialized, numeric totals, and a nested Counts object that breaks the width down
 * further.
 */
#nullable disable
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Lornetec.HttpListener.Create.Transport;

/// <summary>
/// The steps from one document to its finished form.
/// </summary>
public interface IMigrationPathway
{
    /// <summary>
    /// Carried, Checks and Dropped are doubles, so each is written even when 0, unlike Counts,
    /// which is left out when null.
    /// </summary>
    [JsonProperty("carried", NullValueHandling = NullValueHandling.Ignore)]
    double Carried { get; set; }

    [JsonProperty("checks", NullValueHandling = NullValueHandling.Ignore)]
    double Checks { get; set; }

    [JsonProperty("counts", NullValueHandling = NullValueHandling.Ignore)]
    IMigrationPathwayCounts Counts { get; set; }

    [JsonProperty("dropped", NullValueHandling = NullValueHandling.Ignore)]
    double Dropped { get; set; }

    [JsonProperty("kind", NullValueHandling = NullValueHandling.Ignore)]
    string Kind { get; set; }

    [JsonProperty("steps", NullValueHandling = NullValueHandling.Ignore)]
    List<string> Steps { get; set; }

    [JsonProperty("summary", NullValueHandling = NullValueHandling.Ignore)]
    string Summary { get; set; }
}
