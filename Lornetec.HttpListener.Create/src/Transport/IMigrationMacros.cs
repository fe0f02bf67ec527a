#nullable disable
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Lornetec.HttpListener.Create.Transport;

/// <summary>
/// What a document's macros are: the software come through and what each was
/// let done.
/// </summary>
public interface IMigrationMacros
{
    [JsonProperty("findings", NullValueHandling = NullValueHandling.Ignore)]
    List<IMigrationFinding> Findings { get; set; }

    [JsonProperty("modules", NullValueHandling = NullValueHandling.Ignore)]
    List<IMigrationModule> Modules { get; set; }

    [JsonProperty("problem", NullValueHandling = NullValueHandling.Ignore)]
    string Problem { get; set; }

    /// <summary>
    /// SourceShown is a bool, never null, so false is always sent even when the rest drops out.
    /// </summary>
    [JsonProperty("sourceShown", NullValueHandling = NullValueHandling.Ignore)]
    bool SourceShown { get; set; }

    [JsonProperty("status", NullValueHandling = NullValueHandling.Ignore)]
    string Status { get; set; }
}
