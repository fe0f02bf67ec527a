namespace Lornetec.HttpListener.Create.Services;

/// <summary>
/// A line of the firm usage log; one that doesn't apply leaves its property as it starts out:
/// what happened, against which template at which version, into which document and matter,
/// what was done and to which library.
/// </summary>
public sealed record FirmLogEntry(string Event, string Kind, string TemplateId, int? Version)
{
    /// <summary>The document the line is about, when there is one.</summary>
    public string? DocumentId { get; init; }

    /// <summary>The matter the document went to, when there is one.</summary>
    public string? MatterId { get; init; }

    /// <summary>
    /// Like the properties above, these stay null on lines they don't apply to.
    /// </summary>
    public string? Action { get; init; }

    public string? Library { get; init; }
}
