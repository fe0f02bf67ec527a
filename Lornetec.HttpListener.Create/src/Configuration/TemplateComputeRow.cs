using System.Text.Json.Serialization;

namespace Lornetec.HttpListener.Create.Configuration;

/// <summary>
/// One row of a computed value: its text when its condition holds. The first listed row a value
/// satisfies wins, and a row with no condition is the fallback.
/// </summary>
public sealed class TemplateComputeRow
{
    public decimal? AtLeast { get; init; }

    /// <summary>
    /// This is read and written as "equals" in the file, whatever the serializer's naming policy
    /// would produce.
    /// </summary>
    [JsonPropertyName("equals")]
    public string? EqualTo { get; init; }

    public TemplateCondition? When { get; init; }

    /// <summary>
    /// Required, so a row without a value does not deserialize.
    /// </summary>
    public required string Value { get; init; }
}
