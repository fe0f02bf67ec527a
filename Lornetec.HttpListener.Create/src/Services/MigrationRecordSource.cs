using System.Diagnostics.CodeAnalysis;

namespace Lornetec.HttpListener.Create.Services;

/// <summary>
/// Where a migrated document came from.
/// </summary>
public sealed record MigrationRecordSource
{
    /// <summary>
    /// The key the document was found by.
    /// </summary>
    public required string Key { get; init; }

    /// <summary>
    /// The catalogue entry it travels from, or a file name.
    /// </summary>
    public required string Name { get; init; }

    /// <summary>The folder the catalogue had it in.</summary>
    public string Folder { get; init; } = string.Empty;

    /// <summary>
    /// Where the document sits inside the archive that carried it.
    /// </summary>
    public string? Path { get; init; }

    /// <summary>How large it was.</summary>
    public long Size { get; init; }
}
