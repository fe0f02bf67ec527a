#nullable disable
using Newtonsoft.Json;

namespace Lornetec.HttpListener.Create.Transport;

/// <summary>
/// An answer given or kept, its words and its options' meanings.
/// </summary>
public interface IMigrationProofAnswer
{
    [JsonProperty("kind", NullValueHandling = NullValueHandling.Ignore)]
    string Kind { get; set; }

    [JsonProperty("label", NullValueHandling = NullValueHandling.Ignore)]
    string Label { get; set; }

    /// <summary>
    /// Options is object-typed, unlike the typed option lists elsewhere, so this type does not fix
    /// its shape.
    /// </summary>
    [JsonProperty("options", NullValueHandling = NullValueHandling.Ignore)]
    object Options { get; set; }

    [JsonProperty("value", NullValueHandling = NullValueHandling.Ignore)]
    string Value { get; set; }
}
