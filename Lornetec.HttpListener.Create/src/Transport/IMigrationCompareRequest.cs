#nullable disable
using Newtonsoft.Json;

namespace Lornetec.HttpListener.Create.Transport;

/// <summary>
/// The document and the finished form it was sent as, to be checked against
/// one another.
/// </summary>
public interface IMigrationCompareRequest
{
    /// <summary>
    /// The document, wherever it sits.
    /// </summary>
    [JsonProperty("documentPath", NullValueHandling = NullValueHandling.Ignore)]
    string DocumentPath { get; set; }

    /// <summary>
    /// The form as uploaded, wherever it sits.
    /// </summary>
    [JsonProperty("madePath", NullValueHandling = NullValueHandling.Ignore)]
    string MadePath { get; set; }
}
