#nullable disable
using Newtonsoft.Json;

namespace Lornetec.HttpListener.Create.Transport;

/// <summary>
/// A format we think a document might be, and how sure of it.
/// </summary>
public interface IMigrationFormatGuess
{
    /// <summary>
    /// Always written, since a double can't be null, so a zero confidence still appears.
    /// </summary>
    [JsonProperty("confidence", NullValueHandling = NullValueHandling.Ignore)]
    double Confidence { get; set; }

    [JsonProperty("id", NullValueHandling = NullValueHandling.Ignore)]
    string Id { get; set; }

    [JsonProperty("label", NullValueHandling = NullValueHandling.Ignore)]
    string Label { get; set; }
}
