#nullable disable
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Lornetec.HttpListener.Create.Transport;

/// <summary>
/// What a person's answer came to bind, for someone checking it before the
/// document is drafted from it.
/// </summary>
public interface IMigrationDecisionView
{
    [JsonProperty("at", NullValueHandling = NullValueHandling.Ignore)]
    string At { get; set; }

    /// <summary>
    /// Object-typed, so a JSON object arrives as a JObject, unlike the typed binding in a decision
    /// change.
    /// </summary>
    [JsonProperty("binding", NullValueHandling = NullValueHandling.Ignore)]
    object Binding { get; set; }

    [JsonProperty("by", NullValueHandling = NullValueHandling.Ignore)]
    string By { get; set; }

    [JsonProperty("label", NullValueHandling = NullValueHandling.Ignore)]
    string Label { get; set; }

    [JsonProperty("options", NullValueHandling = NullValueHandling.Ignore)]
    List<IFieldOption> Options { get; set; }

    [JsonProperty("type", NullValueHandling = NullValueHandling.Ignore)]
    string Type { get; set; }
}
