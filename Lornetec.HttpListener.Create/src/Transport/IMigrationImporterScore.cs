/*
 * Scores one importer against a document, keeping Reads and Leaves as lists of strings apart from
 * the numeric Score.
 */
#nullable disable
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Lornetec.HttpListener.Create.Transport;

/// <summary>
/// An importer and how far our importer can take it.
/// </summary>
public interface IMigrationImporterScore
{
    [JsonProperty("id", NullValueHandling = NullValueHandling.Ignore)]
    string Id { get; set; }

    [JsonProperty("label", NullValueHandling = NullValueHandling.Ignore)]
    string Label { get; set; }

    [JsonProperty("leaves", NullValueHandling = NullValueHandling.Ignore)]
    List<string> Leaves { get; set; }

    [JsonProperty("reads", NullValueHandling = NullValueHandling.Ignore)]
    List<string> Reads { get; set; }

    /// <summary>
    /// Always written, as 0 when unset; nothing here bounds its range or ties it to the lengths of
    /// Reads and Leaves.
    /// </summary>
    [JsonProperty("score", NullValueHandling = NullValueHandling.Ignore)]
    double Score { get; set; }
}
