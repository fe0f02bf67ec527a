/*
 * Locates a run of words by Paragraph, Start and Length, all doubles, with Said holding the words
 * and Side a string label.
 */
#nullable disable
using Newtonsoft.Json;

namespace Lornetec.HttpListener.Create.Transport;

/// <summary>
/// Words placed by an XPath and character index.
/// </summary>
public interface IMigrationProofSpan
{
    [JsonProperty("length", NullValueHandling = NullValueHandling.Ignore)]
    double Length { get; set; }

    [JsonProperty("paragraph", NullValueHandling = NullValueHandling.Ignore)]
    double Paragraph { get; set; }

    [JsonProperty("said", NullValueHandling = NullValueHandling.Ignore)]
    string Said { get; set; }

    [JsonProperty("side", NullValueHandling = NullValueHandling.Ignore)]
    string Side { get; set; }

    /// <summary>
    /// Start and Length are written even when 0; nothing here checks that they fall inside the
    /// paragraph's text.
    /// </summary>
    [JsonProperty("start", NullValueHandling = NullValueHandling.Ignore)]
    double Start { get; set; }
}
