#nullable disable
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Lornetec.HttpListener.Create.Transport;

/// <summary>
/// The fields a source offers, for the library's field search.
/// </summary>
public interface IMatterSourceFields
{
    /// <summary>
    /// A null list drops the key, but an empty list is still sent as [].
    /// </summary>
    [JsonProperty("fields", NullValueHandling = NullValueHandling.Ignore)]
    List<ISourceFieldInfo> Fields { get; set; }

    [JsonProperty("problem", NullValueHandling = NullValueHandling.Ignore)]
    string Problem { get; set; }
}
