#nullable enable

using System.Collections.Generic;

namespace Lornetec.HttpListener.Create.Controllers;

/// <summary>
/// Page of clauses with the correct category and tag counts (so doesn't necessarily reflect the full set).
/// </summary>
public sealed record PaneClauseList(
    IReadOnlyList<PaneClause> Clauses,
    IReadOnlyList<CategoryCount> Categories,
    IReadOnlyList<TagCount> Tags,
    int More);
