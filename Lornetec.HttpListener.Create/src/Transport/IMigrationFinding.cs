#nullable disable
using Newtonsoft.Json;

namespace Lornetec.HttpListener.Create.Transport;

/// <summary>
/// Something a document appears to contain, how we rate that reading, and
/// where it is said.
/// </summary>
public interface IMigrationFinding
{
    /// <summary>
    /// Confidence is a string here, unlike the double confidence of a format guess.
    /// </summary>
    [JsonProperty("confidence", NullValueHandling = NullValueHandling.Ignore)]
    string Confidence { get; set; }

    [JsonProperty("excerpt", NullValueHandling = NullValueHandling.Ignore)]
    string Excerpt { get; set; }

    [JsonProperty("kind", NullValueHandling = NullValueHandling.Ignore)]
    string Kind { get; set; }

    [JsonProperty("text", NullValueHandling = NullValueHandling.Ignore)]
    string Text { get; set; }

    /// <summary>
    /// Where is free text, not a structured position like a proof span's paragraph and start.
    /// </summary>
    [JsonProperty("where", NullValueHandling = NullValueHandling.Ignore)]
    string Where { get; set; }
}
