#nullable disable
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Lornetec.HttpListener.Create.Transport;

/// <summary>
/// A document and the statements worked out from it, for reading each one
/// back out of the pages it forms.
/// </summary>
public interface IMigrationLayoutRequest
{
    /// <summary>
    /// The statements, as the text worked out placed them on the page.
    /// </summary>
    [JsonProperty("phrases", NullValueHandling = NullValueHandling.Ignore)]
    List<string> Phrases { get; set; }

    /// <summary>
    /// The document, wherever it sits. A path rather than the document's bytes,
    /// so the text worked out from it need not cross the connection a second
    /// time.
    /// </summary>
    [JsonProperty("source", NullValueHandling = NullValueHandling.Ignore)]
    string Source { get; set; }
}
