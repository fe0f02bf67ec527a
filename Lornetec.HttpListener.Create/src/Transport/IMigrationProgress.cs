#nullable disable
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Lornetec.HttpListener.Create.Transport;

/// <summary>
/// The recordings kept against a source's documents, the practice's workspace
/// uploaded and the version each draft named, for checking a draft against what
/// the practice actually uploaded.
/// </summary>
public interface IMigrationProgress
{
    /// <summary>
    /// CanRecord is a bool, never null, so false is always written; only Problem and Records drop
    /// out when null.
    /// </summary>
    [JsonProperty("canRecord", NullValueHandling = NullValueHandling.Ignore)]
    bool CanRecord { get; set; }

    [JsonProperty("problem", NullValueHandling = NullValueHandling.Ignore)]
    string Problem { get; set; }

    [JsonProperty("records", NullValueHandling = NullValueHandling.Ignore)]
    List<IMigrationRecordView> Records { get; set; }
}
