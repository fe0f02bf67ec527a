#nullable disable
using Newtonsoft.Json;

namespace Lornetec.HttpListener.Create.Transport;

/// <summary>
/// A folder of a document's parts, as the document read them, for diagnosing
/// the document's shape rather than its words.
/// </summary>
public interface IMigrationFolderRequest
{
    /// <summary>
    /// The folder inside the document, written as _rels/.rels.
    /// </summary>
    [JsonProperty("folder", NullValueHandling = NullValueHandling.Ignore)]
    string Folder { get; set; }
}
