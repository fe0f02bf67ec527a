#nullable disable
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Lornetec.HttpListener.Create.Transport;

/// <summary>
/// A decision to record against a document's question.
/// </summary>
public interface IMigrationDecisionChange
{
    /// <summary>
    /// Typed here, while a decision view carries its binding as object.
    /// </summary>
    [JsonProperty("binding", NullValueHandling = NullValueHandling.Ignore)]
    IFieldBinding Binding { get; set; }

    [JsonProperty("field", NullValueHandling = NullValueHandling.Ignore)]
    string Field { get; set; }

    [JsonProperty("label", NullValueHandling = NullValueHandling.Ignore)]
    string Label { get; set; }

    /// <summary>
    /// A null list is left out, while an empty list is sent as [], so the two read differently.
    /// </summary>
    [JsonProperty("options", NullValueHandling = NullValueHandling.Ignore)]
    List<IFieldOption> Options { get; set; }

    /// <summary>
    /// The templates the answer transfers to, of those we can see bear the same
    /// question.
    /// </summary>
    [JsonProperty("templateIds", NullValueHandling = NullValueHandling.Ignore)]
    List<string> TemplateIds { get; set; }

    [JsonProperty("type", NullValueHandling = NullValueHandling.Ignore)]
    string Type { get; set; }
}
