#nullable disable
using Newtonsoft.Json;

namespace Lornetec.HttpListener.Create.Transport;

/// <summary>
/// A file's bytes inside a document, for diagnosing its shape.
/// </summary>
public interface IMigrationFileUpload
{
    /// <summary>
    /// The file's bytes, in base64.
    /// </summary>
    [JsonProperty("base64", NullValueHandling = NullValueHandling.Ignore)]
    string Base64 { get; set; }

    /// <summary>
    /// Folder and Name are sent apart; when Folder is null, only the name is sent.
    /// </summary>
    [JsonProperty("folder", NullValueHandling = NullValueHandling.Ignore)]
    string Folder { get; set; }

    [JsonProperty("name", NullValueHandling = NullValueHandling.Ignore)]
    string Name { get; set; }
}
