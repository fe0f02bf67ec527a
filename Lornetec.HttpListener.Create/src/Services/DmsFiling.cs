using Lornetec.HttpListener.Create.Configuration;
using Lornetec.HttpListener.Create.Extensibility;
using Lornetec.HttpListener.Create.Sources;

namespace Lornetec.HttpListener.Create.Services;

/// <summary>What one filing hands the document system: the matter, the folder, the compiled
/// document and the settings it is filed with.</summary>
public sealed record DmsFiling
{
    /// <summary>The chosen matter: its record decides where the document may go.</summary>
    public MatterRecord? Matter { get; init; }

    /// <summary>The matter folder the document is filed into.</summary>
    public DmsLocation? Folder { get; init; }

    /// <summary>The firm's naming convention, already applied.</summary>
    public required string FileName { get; init; }

    /// <summary>The compiled .docx.</summary>
    public required byte[] Docx { get; init; }

    /// <summary>The reading profile in force.</summary>
    public DmsProfile Profile { get; init; } = new();

    /// <summary>
    /// The setting the compiled document came from in this organiser's previous filing, handed
    /// back so a new version can be filed under the same document instead of another document;
    /// null when nothing was filed before.
    /// </summary>
    public string? Previous { get; init; }

    /// <summary>
    /// The connection string of the session the previous filing's setting runs over. null when
    /// nothing was filed before, or the setting keeps its meaning on its own.
    /// </summary>
    public string? PreviousConnection { get; init; }

    /// <summary>
    /// Per-matter values the profile's label template uses, for this filing only.
    /// </summary>
    public IReadOnlyDictionary<string, string> ProfileFields { get; init; } = new Dictionary<string, string>();

    /// <summary>
    /// Writes the Lornetec ID into a copy of the filed document once the draft number is known.
    /// Null in a firm that has the ID turned off.
    /// </summary>
    public Func<DocIdParts, byte[]>? Stamp { get; init; }
}
