#nullable disable
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Lornetec.HttpListener.Create.Transport;

/// <summary>
/// A document's files, for reading the document as software does.
/// </summary>
public interface IMigrationFilesRequest
{
    /// <summary>
    /// Base64 turns every 3 bytes into 4 characters, so 3 MB of files sends as about 4 MB of text.
    /// </summary>
    [JsonProperty("files", NullValueHandling = NullValueHandling.Ignore)]
    List<IMigrationFileUpload> Files { get; set; }
}
