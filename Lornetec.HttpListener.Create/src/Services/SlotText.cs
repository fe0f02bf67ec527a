namespace Lornetec.HttpListener.Create.Services;

/// <summary>
/// Something a slot holds, as words.
/// </summary>
public sealed class SlotText
{
    /// <summary>Which slot.</summary>
    public required string SlotId { get; init; }

    /// <summary>What it holds.</summary>
    public string Text { get; init; } = string.Empty;
}
