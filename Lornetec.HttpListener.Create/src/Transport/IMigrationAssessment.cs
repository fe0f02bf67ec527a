/*
 * Declares the JSON shape of a document assessment for Newtonsoft: each member maps to a camelCase
 * key, and null reference members are left out of the output. Value-type members such as the
 * double counts can never be null, so they are always written, as 0 when unset. Several members
 * are typed object, so this contract fixes no shape for them.
 */
#nullable disable
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Lornetec.HttpListener.Create.Transport;

/// <summary>
/// What a document is, gathered up: the format it most suits, how sure we
/// are, and the pathway to its finished form.
/// </summary>
public interface IMigrationAssessment
{
    /// <summary>
    /// A null list is omitted, while an empty list is still written as [].
    /// </summary>
    [JsonProperty("findings", NullValueHandling = NullValueHandling.Ignore)]
    List<IMigrationFinding> Findings { get; set; }

    /// <summary>
    /// Typed object, so when Newtonsoft reads it with no other type given, it arrives as a JToken
    /// rather than as a typed format.
    /// </summary>
    [JsonProperty("format", NullValueHandling = NullValueHandling.Ignore)]
    object Format { get; set; }

    [JsonProperty("importer", NullValueHandling = NullValueHandling.Ignore)]
    string Importer { get; set; }

    [JsonProperty("importerLabel", NullValueHandling = NullValueHandling.Ignore)]
    string ImporterLabel { get; set; }

    /// <summary>
    /// Each entry carries its own score, and nothing here sets an order among them.
    /// </summary>
    [JsonProperty("importers", NullValueHandling = NullValueHandling.Ignore)]
    List<IMigrationImporterScore> Importers { get; set; }

    [JsonProperty("macros", NullValueHandling = NullValueHandling.Ignore)]
    string Macros { get; set; }

    [JsonProperty("pathway", NullValueHandling = NullValueHandling.Ignore)]
    object Pathway { get; set; }

    /// <summary>
    /// Places and Regions are doubles, so whole counts travel as JSON numbers, and an absent key
    /// leaves them at 0.
    /// </summary>
    [JsonProperty("places", NullValueHandling = NullValueHandling.Ignore)]
    double Places { get; set; }

    [JsonProperty("problems", NullValueHandling = NullValueHandling.Ignore)]
    List<string> Problems { get; set; }

    [JsonProperty("proposedId", NullValueHandling = NullValueHandling.Ignore)]
    string ProposedId { get; set; }

    [JsonProperty("proposedName", NullValueHandling = NullValueHandling.Ignore)]
    string ProposedName { get; set; }

    [JsonProperty("questions", NullValueHandling = NullValueHandling.Ignore)]
    List<string> Questions { get; set; }

    [JsonProperty("regions", NullValueHandling = NullValueHandling.Ignore)]
    double Regions { get; set; }

    [JsonProperty("similar", NullValueHandling = NullValueHandling.Ignore)]
    object Similar { get; set; }

    [JsonProperty("source", NullValueHandling = NullValueHandling.Ignore)]
    string Source { get; set; }

    [JsonProperty("status", NullValueHandling = NullValueHandling.Ignore)]
    string Status { get; set; }

    [JsonProperty("unsupported", NullValueHandling = NullValueHandling.Ignore)]
    string Unsupported { get; set; }
}
