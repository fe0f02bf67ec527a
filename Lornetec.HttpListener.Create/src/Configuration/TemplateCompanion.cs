using System.Text.Json.Serialization;

namespace Lornetec.HttpListener.Create.Configuration;

public sealed class TemplateCompanion
{
    /// <summary>
    /// Template id of the seed to offer.
    /// </summary>
    public required string Template { get; init; }

    public required string Label { get; init; }

    /// <summary>
    /// Companions without an order all get 0.
    /// </summary>
    public int Order { get; init; }

    /// <summary>
    /// Offered by default – false for one that is only some of the time.
    /// </summary>
    public bool Offered { get; init; } = true;

    public bool Repeatable { get; init; }

    public IReadOnlyList<string> PerCopy { get; init; } = [];

    [JsonIgnore]
    public string? CopyField
    {
        get
        {
            // Only a repeatable companion with at least one per-copy field has a copy field, and
            // that is always the first entry in PerCopy.
            if (!Repeatable || PerCopy.Count <= 0)
            {
                return null;
            }

            return PerCopy[0];
        }
    }
}
