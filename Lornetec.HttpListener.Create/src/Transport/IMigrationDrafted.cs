/*
 * Carries the outcome of drafting one document under JSON names. Drafted is a bool, so it is
 * always sent, while the string members appear only when set.
 */
#nullable disable
using Newtonsoft.Json;

namespace Lornetec.HttpListener.Create.Transport;

/// <summary>
/// A drafting attempt for a document: whether a form was made, and what held
/// it back.
/// </summary>
public interface IMigrationDrafted
{
    [JsonProperty("code", NullValueHandling = NullValueHandling.Ignore)]
    string Code { get; set; }

    /// <summary>
    /// An unset value serializes as false rather than being left out, because NullValueHandling has
    /// no effect on a non-nullable bool.
    /// </summary>
    [JsonProperty("drafted", NullValueHandling = NullValueHandling.Ignore)]
    bool Drafted { get; set; }

    [JsonProperty("error", NullValueHandling = NullValueHandling.Ignore)]
    string Error { get; set; }

    [JsonProperty("id", NullValueHandling = NullValueHandling.Ignore)]
    string Id { get; set; }

    [JsonProperty("problem", NullValueHandling = NullValueHandling.Ignore)]
    string Problem { get; set; }

    [JsonProperty("progressProblem", NullValueHandling = NullValueHandling.Ignore)]
    string ProgressProblem { get; set; }

    [JsonProperty("source", NullValueHandling = NullValueHandling.Ignore)]
    string Source { get; set; }
}
