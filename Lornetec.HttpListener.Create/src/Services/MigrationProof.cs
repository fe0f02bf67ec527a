namespace Lornetec.HttpListener.Create.Services;

/// <summary>
/// The lawyer's proof, end to end: what the template's authored answers
/// booked, what it read from the source, where each read was held in the
/// source, and what the document was actually rebuilt to carry. Assembled
/// by the migration service's own definition-compile at report time - a
/// superset of the record, refused and warned entries included - so the
/// page proves from the same answers the verdict carried. Everything but
/// <c>Source</c> defaults, so any path fills in just what it went on.
/// </summary>
public sealed record MigrationProof
{
    public required string Source { get; init; }
    /// <summary>
    /// The lists default to empty rather than null, so readers can enumerate them without checks.
    /// Record equality compares these list references, not their contents.
    /// </summary>
    public IReadOnlyList<MigrationProofAnswer> Answers { get; init; } = [];
    public IReadOnlyList<string> Legacy { get; init; } = [];
    public IReadOnlyList<string> Made { get; init; } = [];
    /// <summary>
    /// This wording is used as-is whenever a path does not set its own account of where Legacy came
    /// from.
    /// </summary>
    public string LegacyFrom { get; init; } = "worked out from the template";
    public string? Unavailable { get; init; }
    public IReadOnlyList<MigrationProofSpan> Kept { get; init; } = [];
    /// <summary>
    /// Both paths stay null unless the assembling path sets them, so the page must handle their
    /// absence.
    /// </summary>
    public string? DocumentPath { get; init; }
    public string? MadePath { get; init; }
}

/// <summary>
/// What one authored prompt booked: its prose and its settled value as
/// plain text, identifiers as written.
/// </summary>
public sealed record MigrationProofAnswer(
    string Label,
    string Value)
{
    /// <summary>
    /// "choice" for the prompt kinds the designer files settled into plain
    /// lines behind the clause text; null for every other kind. The page
    /// renders choices itself; the proof keeps its own list.
    /// </summary>
    public string? Kind { get; init; }

    /// <summary>
    /// Where the prompt was authored to the answer, one line each, the
    /// recorded answer's own line marked right there.
    /// </summary>
    public IReadOnlyList<string>? Options { get; init; }
}

/// <summary>
/// One held span of the source: the same reading the record's per-span
/// text carries, as reading-order coordinates into the extracted document.
/// </summary>
public sealed record MigrationProofSpan(
    string Side,
    int Paragraph,
    int Start,
    int Length,
    string Said);
