namespace Lornetec.HttpListener.Create.Services;

/// <summary>
/// What the migration assessment produces: a read of what a template source
/// is, a proposed profile, and the findings a person has to decide on.
///
/// Every finding carries a confidence grade.
/// </summary>
public sealed record MigrationAssessment
{
    /// <summary>
    /// Required members must be set in every object initializer, so an assessment can't be built
    /// without its source, status and proposed identity.
    /// </summary>
    public required string Source { get; init; }
    public required string Status { get; init; }
    public string? Importer { get; init; }
    public string? ImporterLabel { get; init; }

    /// <summary>
    /// The importers scored against the source, with what each reads and
    /// what each leaves out.
    /// </summary>
    public IReadOnlyList<MigrationImporterScore> Importers { get; init; } =
        Array.Empty<MigrationImporterScore>();

    public required string ProposedId { get; init; }
    public required string ProposedName { get; init; }

    /// <summary>
    /// What the person still has to answer before the profile is written.
    /// </summary>
    public IReadOnlyList<string> Questions { get; init; } = Array.Empty<string>();

    public int Places { get; init; }
    public int Regions { get; init; }
    public IReadOnlyList<MigrationFinding> Findings { get; init; } = Array.Empty<MigrationFinding>();
    public IReadOnlyList<string> Problems { get; init; } = Array.Empty<string>();
    /// <summary>
    /// Defaults to the text "none", not null, so a check for no macros has to compare against that
    /// string.
    /// </summary>
    public string Macros { get; init; } = "none";
    public string? Unsupported { get; init; }
    public MigrationSimilar? Similar { get; init; }
    public MigrationFormatView? Format { get; init; }

    /// <summary>
    /// The companion pathway the source carries, if any.
    /// </summary>
    public MigrationPathwayView? Pathway { get; init; }
}

/// <summary>
/// Record equality compares Reads and Leaves by reference, so two scores with equal entries in
/// separate lists are unequal.
/// </summary>
public sealed record MigrationImporterScore
{
    public required string Id { get; init; }
    public required string Label { get; init; }
    public required double Score { get; init; }
    public IReadOnlyList<string> Reads { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> Leaves { get; init; } = Array.Empty<string>();
}

public sealed record MigrationFinding
{
    public required string Kind { get; init; }
    /// <summary>
    /// Required, so no finding exists without a grade. The grade is free text, not an enum.
    /// </summary>
    public required string Confidence { get; init; }
    public required string Text { get; init; }
    public string? Excerpt { get; init; }
    public string? Where { get; init; }
}

public sealed record MigrationSimilar
{
    public required string Source { get; init; }
    public required string Name { get; init; }
    public required double Similarity { get; init; }
}

/// <summary>
/// A source's macro modules laid out for the person turning it into a
/// template, with the findings read from them.
/// </summary>
public sealed record MigrationMacros
{
    public required string Status { get; init; }
    public bool SourceShown { get; init; }
    public IReadOnlyList<MigrationModule> Modules { get; init; } = Array.Empty<MigrationModule>();
    public IReadOnlyList<MigrationFinding> Findings { get; init; } =
        Array.Empty<MigrationFinding>();
    public string? Problem { get; init; }
}
