#nullable enable

using System.Collections.Generic;

namespace Lornetec.HttpListener.Create.Controllers;

/// <summary>
/// A clause.
/// </summary>
public sealed record PaneClause(
    string Id,
    string Library,
    string? Name,
    string? Description,
    int Version,
    string Category,
    IReadOnlyList<string> Fields,
    string? Text,
    string VersionNote,
    string MustUpdate,
    bool Terms,
    IReadOnlyList<string> Tags,
    string Position,
    string NegotiationNotes,
    IReadOnlyList<PaneClausePosition> Positions);
