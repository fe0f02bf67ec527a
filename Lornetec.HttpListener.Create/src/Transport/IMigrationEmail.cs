#nullable disable
using Newtonsoft.Json;

namespace Lornetec.HttpListener.Create.Transport;

/// <summary>
/// A mail app opened with a note to tell us about one of this source's
/// documents.
/// </summary>
public interface IMigrationEmail
{
    /// <summary>
    /// Whether a mail app was opened, giving the sending to it.
    /// </summary>
    [JsonProperty("opened", NullValueHandling = NullValueHandling.Ignore)]
    string Opened { get; set; }

    /// <summary>
    /// The zip saved to Downloads, for dragging onto the mail app.
    /// </summary>
    [JsonProperty("zipName", NullValueHandling = NullValueHandling.Ignore)]
    string ZipName { get; set; }
}
