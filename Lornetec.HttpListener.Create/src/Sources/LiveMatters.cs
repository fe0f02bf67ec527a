using Lornetec.HttpListener.Create.Models;

namespace Lornetec.HttpListener.Create.Sources;

/// <summary>
/// What the matter sources hold right now, for the matter picker: the matters found, the recent ones,
/// and the person's own.
/// </summary>
/// <remarks>
/// Taken live, not read out of the copies a sync keeps, so a matter added since the last sync can be
/// picked. A picked matter is remembered as well, so one that leaves the source afterwards is still
/// selectable.
/// </remarks>
public sealed record LiveMatters(
    IReadOnlyList<MatterRecord> Found,
    IReadOnlyList<MatterRecord> Recent,
    IReadOnlyList<MatterRecord> Mine,
    string? Problem,
    string? Note = null);
