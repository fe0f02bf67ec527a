using Lornetec.HttpListener.Create.Configuration;

namespace Lornetec.HttpListener.Create.Services;

/// <summary>
/// A reviewer's decision on a template field in its DTO shape: the
/// field's label and type, its binding and options, and who decided
/// it and when.
/// </summary>
public sealed record MigrationDecisionView
{
    public required string Label { get; init; }
    public required string Type { get; init; }
    public TemplateBinding? Binding { get; init; }
    /// <summary>
    /// When no options are given, this defaults to an empty list rather than null.
    /// </summary>
    public IReadOnlyList<TemplateEnumOption> Options { get; init; } =
        Array.Empty<TemplateEnumOption>();
    public required string By { get; init; }
    public required DateTimeOffset At { get; init; }
}

/// <summary>
/// The import journal in its DTO shape. `SourcePath`/`Importer`/`Reason`
/// may be absent, so they are nullable.
/// </summary>
public sealed record MigrationRecordView
{
    public required string TemplateId { get; init; }
    public required string SourceKey { get; init; }
    public required string SourceName { get; init; }
    /// <summary>
    /// An absent folder reads as an empty string, unlike SourcePath, which stays null.
    /// </summary>
    public string SourceFolder { get; init; } = string.Empty;
    public string? SourcePath { get; init; }
    public string? Importer { get; init; }
    public required string State { get; init; }
    public string? Reason { get; init; }
    /// <summary>
    /// Each record gets its own empty dictionary when no checks are supplied.
    /// </summary>
    public IReadOnlyDictionary<string, bool> Checks { get; init; } =
        new Dictionary<string, bool>();
    public IReadOnlyList<string> Answered { get; init; } = Array.Empty<string>();
    public required string By { get; init; }
    public required DateTimeOffset At { get; init; }
    public string? DraftedBy { get; init; }
    public string? GateReason { get; init; }
    public DateTimeOffset? DraftedAt { get; init; }
    public string? AssignedTo { get; init; }
    /// <summary>
    /// Nullable so that an unrecorded value stays distinct from false.
    /// </summary>
    public bool? NeedsLornetec { get; init; }
    public string? CheckedBy { get; init; }
    public DateTimeOffset? CheckedAt { get; init; }
}

/// <summary>
/// A detectable format's generic half over the wire — id, label,
/// confidence.
/// </summary>
public record MigrationFormatGuess
{
    /// <summary>
    /// This record stays unsealed because MigrationFormatView derives from it and adds evidence and
    /// alternatives.
    /// </summary>
    public required string Id { get; init; }
    public required string Label { get; init; }
    public required double Confidence { get; init; }
}

/// <summary>
/// A detected format presented as data: its own guess, the evidence
/// behind it, and every alternative that was weighed.
/// </summary>
public sealed record MigrationFormatView : MigrationFormatGuess
{
    public IReadOnlyList<string> Evidence { get; init; } = Array.Empty<string>();
    public IReadOnlyList<MigrationFormatGuess> Also { get; init; } =
        Array.Empty<MigrationFormatGuess>();

    public static MigrationFormatView Of(DetectedFormat format)
    {
        List<MigrationFormatGuess> also = new();

        // Each alternative is rebuilt as a plain MigrationFormatGuess, so only its id, label and
        // confidence go out, whatever else the detected entry carries.
        also.AddRange(format.Also.Select(static also => new MigrationFormatGuess
        {
            Id = also.Id,
            Label = also.Label,
            Confidence = also.Confidence
        }));

        MigrationFormatView view = new()
        {
            Id = format.Id,
            Label = format.Label,
            Confidence = format.Confidence,
            Evidence = format.Evidence,
            Also = [.. also]
        };

        return view;
    }
}
