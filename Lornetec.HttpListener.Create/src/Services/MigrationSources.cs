namespace Lornetec.HttpListener.Create.Services;

/// <summary>What is available from previous migrations of all sorts</summary>
public sealed record MigrationSources
{ /// <summary>Results of previous migrations, starting with oldest</summary>
    public required IReadOnlyList<MigrationSource> Sources { get; init; }
    /// <summary>
    /// Defaults to an empty list, so callers can enumerate notes without a null check when none
    /// were added.
    /// </summary>
    public IReadOnlyList<string> Notes { get; init; } = [];
    public string? ProgressProblem { get; init; }
}

/// <summary>
/// An existing comparison-records/ item eligible for reuse as a migration
/// source.  Key is the basic migration signature (source.docx_hash +
/// right.docx_hash); when a full .bffz.gz was imported, Id later gains its
/// tight migration signature (Id_bff.bffz_hash + Key) — the entry then
/// matches under either signature.  Remembered records have no files.
/// </summary>
public sealed record MigrationSource
{
    public required string Id { get; init; }
    public required string Key { get; init; }
    public required string Name { get; init; }

    /// <summary>
    /// "library/" or "library/compact/" — the cleaner copy preferred.
    /// </summary>
    public string? LibraryFolder { get; init; }
    /// <summary>
    /// Defaults to an empty string rather than null; remembered records have no files, so this can
    /// stay empty for them.
    /// </summary>
    public string Folder { get; init; } = string.Empty;
    /// <summary>
    /// Held as a long, so sizes beyond the int range of about 2 GB still fit.
    /// </summary>
    public long Size { get; init; }
    /// <summary>
    /// "zip", "bff.gz", or "remembered".  Remembered means a
    /// LibraryOnly migration existed: no reusable documents.
    /// </summary>
    public required string Kind { get; init; }
    /// <summary>
    /// Same-Key records spawned side by side (document folding);
    /// surfaced as "also found" notes, not offered as sources.
    /// </summary>
    public IReadOnlyList<string> Siblings { get; init; } = [];
    /// <summary>For compact folding: grouped-id stem of the full copy.</summary>
    public string? ComponentOf { get; init; }
    /// <summary>For full importing: grouped-id stem of the compact copy.</summary>
    public string? SameAs { get; init; }
    public bool Remembered { get; init; }
    /// <summary>Unreadable origin (bare hash in documents/).</summary>
    public string? Unsupported { get; init; }
    public MigrationRecordView? Record { get; init; }
}

public sealed record MigrationUndone
{
    /// <summary>
    /// Both lists default to empty, so an undo that touched nothing gives two empty lists, never
    /// nulls.
    /// </summary>
    public IReadOnlyList<string> Removed { get; init; } = [];
    public IReadOnlyList<MigrationUndoRefusal> Refused { get; init; } = [];
}

/// <summary>
/// Pairs a refused id with its reason.
/// </summary>
public sealed record MigrationUndoRefusal(string Id, string Why);

public sealed record MigrationZip
{
    public required string ZipName { get; init; }
    public required string Folder { get; init; }
}

public sealed record MigrationEmail
{
    public required string Opened { get; init; }
    public required string ZipName { get; init; }
}
