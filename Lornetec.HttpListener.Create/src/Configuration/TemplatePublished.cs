namespace Lornetec.HttpListener.Create.Configuration;

/// <summary>
/// The record of when the template was published and by whom.
/// </summary>
public sealed class TemplatePublished
{
    /// <summary>
    /// Not nullable, so when it is absent it reads as DateTimeOffset.MinValue.
    /// </summary>
    public DateTimeOffset At { get; init; }

    public string? By { get; init; }

    public string? Notes { get; init; }

    public string? ApprovedBy { get; init; }

    /// <summary>
    /// Stays null until an approval time is recorded.
    /// </summary>
    public DateTimeOffset? ApprovedAt { get; init; }

    public TemplateGateRecord? Gate { get; init; }
}
