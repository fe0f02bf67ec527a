using System.Collections.Generic;
using Lornetec.HttpListener.Create.Sources;
namespace Lornetec.HttpListener.Create.Extensibility;
/// <summary>
/// A read of a connector's matter: either whole rows, or the changes since a cursor.
/// </summary>
public sealed record MatterRead
{
    public IReadOnlyList<SourceRow> Rows { get; init; } = [];
    /// <summary>
    /// Null marks a whole-row read. Whole never sets it, while Since sets it and leaves Rows empty.
    /// </summary>
    public IReadOnlyList<SourceChange>? Changes { get; init; }
    /// <summary>
    /// Defaults to true, so a read built by Since is always complete.
    /// </summary>
    public bool Complete { get; init; } = true;
    /// <summary>
    /// Since always takes a cursor; Whole may leave it null.
    /// </summary>
    public string? Cursor { get; init; }
    public int Skipped { get; init; }
    public string? Note { get; init; }
    public IReadOnlyCollection<string> Folderless { get; init; } = [];
    /// <summary>
    /// A read that carries whole rows.
    /// </summary>
    public static MatterRead Whole(
        IReadOnlyList<SourceRow> rows,
        bool complete = true,
        string? cursor = null,
        int skipped = 0)
        => new() { Rows = rows, Complete = complete, Cursor = cursor, Skipped = skipped };
    /// <summary>
    /// A read that carries the changes since a cursor.
    /// </summary>
    public static MatterRead Since(IReadOnlyList<SourceChange> changes, string cursor)
        => new() { Changes = changes, Cursor = cursor };
}
