#nullable disable
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Lornetec.HttpListener.Create.Transport;

/// <summary>
/// The sources whose documents a problem report is about.
/// </summary>
public interface IMigrationEmailRequest
{
    /// <summary>
    /// The problem report, for any of them.
    /// </summary>
    [JsonProperty("report", NullValueHandling = NullValueHandling.Ignore)]
    string Report { get; set; }

    /// <summary>
    /// A null list drops the key; the one Report string covers every source listed.
    /// </summary>
    [JsonProperty("sources", NullValueHandling = NullValueHandling.Ignore)]
    List<string> Sources { get; set; }
}
