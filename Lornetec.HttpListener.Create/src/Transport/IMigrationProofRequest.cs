#nullable disable
using Newtonsoft.Json;

namespace Lornetec.HttpListener.Create.Transport;

/// <summary>
/// How a document agrees with the in-house form it says it was put to.
/// </summary>
public interface IMigrationProofRequest
{
    /// <summary>
    /// The answer file's bytes, in base64, when its location could not be given.
    /// </summary>
    [JsonProperty("answerFile", NullValueHandling = NullValueHandling.Ignore)]
    string AnswerFile { get; set; }

    /// <summary>
    /// The name a dragged answer file arrived under, when that is all we have.
    /// </summary>
    [JsonProperty("answerFileName", NullValueHandling = NullValueHandling.Ignore)]
    string AnswerFileName { get; set; }

    /// <summary>
    /// Answers is object-typed: Newtonsoft reads a JSON object here as a JObject and an array as a
    /// JArray, so callers must check which shape arrived.
    /// </summary>
    [JsonProperty("answers", NullValueHandling = NullValueHandling.Ignore)]
    object Answers { get; set; }

    /// <summary>
    /// The document, wherever it sits.
    /// </summary>
    [JsonProperty("document", NullValueHandling = NullValueHandling.Ignore)]
    string Document { get; set; }

    /// <summary>
    /// The in-house form it says it was put to, in base64.
    /// </summary>
    [JsonProperty("source", NullValueHandling = NullValueHandling.Ignore)]
    string Source { get; set; }
}
