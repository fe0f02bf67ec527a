#nullable disable
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Lornetec.HttpListener.Create.Transport;

/// <summary>
/// What drafting a source's documents produced, one document at a time.
/// </summary>
public interface IMigrationImported
{
    /// <summary>
    /// A null list leaves the key out; an empty one is sent as [].
    /// </summary>
    [JsonProperty("rows", NullValueHandling = NullValueHandling.Ignore)]
    List<IMigrationDrafted> Rows { get; set; }
}
