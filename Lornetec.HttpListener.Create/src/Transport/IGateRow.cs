/*
 * Gives the JSON shape of one row of a gate result: string keys that describe the row and its
 * expected and made values, plus a non-nullable failed flag that is written even when false.
 */
using Newtonsoft.Json;

namespace Lornetec.HttpListener.Create.Transport;

public interface IGateRow
{
    [JsonProperty("detail", NullValueHandling = NullValueHandling.Ignore)]
    string Detail { get; set; }

    [JsonProperty("expected", NullValueHandling = NullValueHandling.Ignore)]
    string Expected { get; set; }

    [JsonProperty("failed", NullValueHandling = NullValueHandling.Ignore)]
    bool Failed { get; set; }

    [JsonProperty("id", NullValueHandling = NullValueHandling.Ignore)]
    string Id { get; set; }

    [JsonProperty("kind", NullValueHandling = NullValueHandling.Ignore)]
    string Kind { get; set; }

    [JsonProperty("made", NullValueHandling = NullValueHandling.Ignore)]
    string Made { get; set; }

    [JsonProperty("opens", NullValueHandling = NullValueHandling.Ignore)]
    string Opens { get; set; }

    /// <summary>
    /// A list of IGateProblem, each pairing a check name with a message. The whole list is omitted
    /// when null.
    /// </summary>
    [JsonProperty("problems", NullValueHandling = NullValueHandling.Ignore)]
    List<IGateProblem> Problems { get; set; }

    [JsonProperty("refill", NullValueHandling = NullValueHandling.Ignore)]
    string Refill { get; set; }

    [JsonProperty("subject", NullValueHandling = NullValueHandling.Ignore)]
    string Subject { get; set; }
}
