#nullable disable
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Lornetec.HttpListener.Create.Transport;

/// <summary>
/// Documents to draft into the workspace as library versions, kept pending for
/// checking.
/// </summary>
public interface IMigrationImportRequest
{
    /// <summary>
    /// A null list drops the key; an empty list is still sent as [].
    /// </summary>
    [JsonProperty("rows", NullValueHandling = NullValueHandling.Ignore)]
    List<IMigrationImportRow> Rows { get; set; }
}
