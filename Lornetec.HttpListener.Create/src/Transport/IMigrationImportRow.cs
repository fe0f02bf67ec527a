#nullable disable
using Newtonsoft.Json;

namespace Lornetec.HttpListener.Create.Transport;

/// <summary>
/// A document the source offered, with where it came from.
/// </summary>
public interface IMigrationImportRow
{
    /// <summary>
    /// The document's name in the source, for picking it out again.
    /// </summary>
    [JsonProperty("id", NullValueHandling = NullValueHandling.Ignore)]
    string Id { get; set; }

    /// <summary>
    /// The importer chosen, when it was read as something else.
    /// </summary>
    [JsonProperty("importer", NullValueHandling = NullValueHandling.Ignore)]
    string Importer { get; set; }

    /// <summary>
    /// The name to give the version, when the filename would do.
    /// </summary>
    [JsonProperty("name", NullValueHandling = NullValueHandling.Ignore)]
    string Name { get; set; }

    /// <summary>
    /// With Importer and Name null, a row sends only id and source, and only those of them that are
    /// set.
    /// </summary>
    [JsonProperty("source", NullValueHandling = NullValueHandling.Ignore)]
    string Source { get; set; }
}
