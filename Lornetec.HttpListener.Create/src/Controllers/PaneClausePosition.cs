#nullable enable

using System.Collections.Generic;

namespace Lornetec.HttpListener.Create.Controllers;

/// <summary>
/// One of the text variations that is acceptable to include in a contract.
/// </summary>
public sealed record PaneClausePosition(
    string Id,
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
    string NegotiationNotes);
