/*
 * Reports update status: the version found, when it was checked, notes, a per-user copy, a problem
 * message, a stage and optional progress.
 */
using Newtonsoft.Json;

namespace Lornetec.HttpListener.Create.Transport;

public interface ICreateUpdate
{
    [JsonProperty("availableVersion", NullValueHandling = NullValueHandling.Ignore)]
    string AvailableVersion { get; set; }

    /// <summary>
    /// CheckedAt is a plain string, so any date parsing is left to the reader.
    /// </summary>
    [JsonProperty("checkedAt", NullValueHandling = NullValueHandling.Ignore)]
    string CheckedAt { get; set; }

    [JsonProperty("notes", NullValueHandling = NullValueHandling.Ignore)]
    string Notes { get; set; }

    [JsonProperty("perUserCopy", NullValueHandling = NullValueHandling.Ignore)]
    string PerUserCopy { get; set; }

    [JsonProperty("problem", NullValueHandling = NullValueHandling.Ignore)]
    string Problem { get; set; }

    /// <summary>
    /// Progress is nullable and omitted when null, so an absent value stays distinct from a
    /// progress of 0.
    /// </summary>
    [JsonProperty("progress", NullValueHandling = NullValueHandling.Ignore)]
    double? Progress { get; set; }

    [JsonProperty("stage", NullValueHandling = NullValueHandling.Ignore)]
    ECreateUpdateStage Stage { get; set; }
}
