namespace Lornetec.HttpListener.Create.Extensibility;

/// <summary>How the source paragraphs become entries.</summary>
public sealed record ClauseBankSplit
{
    /// <summary>`glossary` (default): clauses, each entry a runnable body. `paragraph`: the source's paragraphs, one entry apiece.</summary>
    public string By { get; init; } = "glossary";

    /// <summary>The section level the bodies break on (1 by default).</summary>
    public int Level { get; init; } = 1;

    public bool KeepHeading { get; init; } = true;
}

/// <summary>What a reader writes from: the source file's name and how the source is split.</summary>
public sealed class ClauseBankContext
{
    /// <summary>The source file's name.</summary>
    public string FileName { get; init; } = string.Empty;

    /// <summary>How the source is split into entries - see <see cref="ClauseBankSplit"/>.</summary>
    public ClauseBankSplit Split { get; init; } = new();
}

/// <summary>One reusable chunk of a clause bank. Every entry is a whole DOCX <c>w:body</c>.</summary>
public sealed class ClauseBankEntry
{
    /// <summary>The entry's name.</summary>
    public required string Name { get; init; }

    /// <summary>What the entry is, for the picker's preview.</summary>
    public string? Description { get; init; }

    /// <summary>The category every entry of one file shares; null where the reader does not categorise.</summary>
    public string? Category { get; init; }

    /// <summary>The entry's content.</summary>
    public required byte[] Docx { get; init; }

    /// <summary>True where the entry was cut from under its own section heading.</summary>
    public bool StartsWithHeading { get; init; }

    /// <summary>Plain-text tags the search matches.</summary>
    public IReadOnlyList<string> Tags { get; init; } = [];
}

/// <summary>What a reader produced, in document order.</summary>
public sealed class ClauseBankResult
{
    /// <summary>The file's entries - one body each.</summary>
    public required IReadOnlyList<ClauseBankEntry> Entries { get; init; }

    /// <summary>Where the format was guessed or a section level defaulted - shown after a save, never fatal.</summary>
    public IReadOnlyList<string> Notes { get; init; } = [];

    /// <summary>The heading level of each imported heading paragraph.</summary>
    public IReadOnlyList<int> HeadingLevels { get; init; } = [];
}

/// <summary>The registry of clause bank readers - one per source format.</summary>
public sealed class ClauseBankImporterRegistry
{
    /// <summary>
    /// Ids are unique across the list, so For can return at most one reader for a given id.
    /// </summary>
    private readonly List<IClauseBankImporter> _readers = [];

    /// <summary>Builds the registry from every registration - one per format.</summary>
    public ClauseBankImporterRegistry(IEnumerable<IClauseBankImporter> readers)
    {
        foreach (var reader in readers)
        {
            // Ids are compared with ordinal string equality. A duplicate aborts the whole
            // constructor, so no registry is built with only some readers.
            if (_readers.Any(known => known.Id == reader.Id))
                throw new ArgumentException($"A clause bank reader '{reader.Id}' is already registered.", nameof(readers));

            _readers.Add(reader);
        }
    }

    /// <summary>The loaded registrations, in registration order.</summary>
    public IReadOnlyList<IClauseBankImporter> Readers => _readers;

    /// <summary>
    /// The reader with the id `id` that takes a file (its name, its first bytes for magic checks); null where none does.
    /// </summary>
    public IClauseBankImporter? For(string fileName, ReadOnlySpan<byte> head, string? id)
    {
        foreach (var reader in _readers)
        {
            // The id must match exactly, and CanRead is asked only of that reader. A reader with
            // the right id that refuses the file gives null, and no other reader is tried.
            if (reader.Id == id && reader.CanRead(fileName, head))
                return reader;
        }
        // Null when no reader has this id or the one that does declines the file.
        return null;
    }
}
