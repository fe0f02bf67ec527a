#nullable disable
using Newtonsoft.Json;

namespace Lornetec.HttpListener.Create.Transport;

/// <summary>
/// A document and the importer to read it as.
/// </summary>
public interface IMigrationReadAs
{
    /// <summary>
    /// The importer whose reading to show.
    /// </summary>
    [JsonProperty("importer", NullValueHandling = NullValueHandling.Ignore)]
    string Importer { get; set; }

    /// <summary>
    /// The document, in base64, which the file in the Source folder is used
    /// when it is left out.
    /// </summary>
    [JsonProperty("source", NullValueHandling = NullValueHandling.Ignore)]
    string Source { get; set; }
}
