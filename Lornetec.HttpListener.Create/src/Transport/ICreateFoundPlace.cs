/*
 * Describes one found place as JSON with detail and label strings, an ECreateFindKind kind and a
 * nested list of ICreateSettingValue entries.
 */
namespace Lornetec.HttpListener.Create.Transport;

using System.Collections.Generic;
using Newtonsoft.Json;

public interface ICreateFoundPlace
{
    [JsonProperty("detail", NullValueHandling = NullValueHandling.Ignore)]
    string? Detail { get; set; }

    [JsonProperty("kind", NullValueHandling = NullValueHandling.Ignore)]
    ECreateFindKind Kind { get; set; }

    [JsonProperty("label", NullValueHandling = NullValueHandling.Ignore)]
    string? Label { get; set; }

    /// <summary>
    /// A null Settings list drops the key entirely, while an empty list still appears as [].
    /// </summary>
    [JsonProperty("settings", NullValueHandling = NullValueHandling.Ignore)]
    List<ICreateSettingValue>? Settings { get; set; }
}
