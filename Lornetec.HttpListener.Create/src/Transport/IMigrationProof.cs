/*
 * Holds both sides of a comparison for one document: paths to both files, the Made and Legacy
 * lists of text, the answers with their labels and options, and a Kept value whose shape is left
 * open as object.
 */
#nullable disable
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Lornetec.HttpListener.Create.Transport;

/// <summary>
/// What was given or kept, and how each agrees with the original.
/// </summary>
public interface IMigrationProof
{
    [JsonProperty("answers", NullValueHandling = NullValueHandling.Ignore)]
    List<IMigrationProofAnswer> Answers { get; set; }

    [JsonProperty("documentPath", NullValueHandling = NullValueHandling.Ignore)]
    string DocumentPath { get; set; }

    [JsonProperty("kept", NullValueHandling = NullValueHandling.Ignore)]
    object Kept { get; set; }

    [JsonProperty("legacy", NullValueHandling = NullValueHandling.Ignore)]
    List<string> Legacy { get; set; }

    [JsonProperty("legacyFrom", NullValueHandling = NullValueHandling.Ignore)]
    string LegacyFrom { get; set; }

    [JsonProperty("made", NullValueHandling = NullValueHandling.Ignore)]
    List<string> Made { get; set; }

    [JsonProperty("madePath", NullValueHandling = NullValueHandling.Ignore)]
    string MadePath { get; set; }

    [JsonProperty("source", NullValueHandling = NullValueHandling.Ignore)]
    string Source { get; set; }

    /// <summary>
    /// A string, so it is omitted from the JSON when null; no rule here ties it to the other
    /// members being empty.
    /// </summary>
    [JsonProperty("unavailable", NullValueHandling = NullValueHandling.Ignore)]
    string Unavailable { get; set; }
}
