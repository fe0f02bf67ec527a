/*
 * Describes published settings as JSON: a list of ICreateFirmConnection entries plus note,
 * publisher, publish time and a version number.
 */
namespace Lornetec.HttpListener.Create.Transport;

using System.Collections.Generic;
using Newtonsoft.Json;

public interface ICreateFirmSettings
{
    [JsonProperty("connections", NullValueHandling = NullValueHandling.Ignore)]
    List<ICreateFirmConnection>? Connections { get; set; }

    [JsonProperty("note", NullValueHandling = NullValueHandling.Ignore)]
    string? Note { get; set; }

    [JsonProperty("publishedAt", NullValueHandling = NullValueHandling.Ignore)]
    string? PublishedAt { get; set; }

    [JsonProperty("publishedBy", NullValueHandling = NullValueHandling.Ignore)]
    string? PublishedBy { get; set; }

    /// <summary>
    /// Version is a plain double, so it is written even when zero and NullValueHandling.Ignore
    /// never skips it.
    /// </summary>
    [JsonProperty("version", NullValueHandling = NullValueHandling.Ignore)]
    double Version { get; set; }
}
