/*
 * Describes one control as an immutable record, where Was must be set when it is created, Label
 * defaults to empty and the other fields may stay null.
 */
namespace Lornetec.HttpListener.Create.Services;

public sealed record PreparedControl
{
    public PreparedControl()
    {
        this.Label = string.Empty;
    }

    public required string Was { get; init; }

    public string Label { get; init; }

    public bool ToFix { get; init; }

    public string? SlotId { get; init; }

    public string? FieldId { get; init; }

    public string? RegionId { get; init; }

    public string? Note { get; init; }
}
