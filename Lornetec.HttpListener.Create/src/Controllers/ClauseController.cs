namespace Lornetec.HttpListener.Create.Controllers;

using Lornetec.HttpListener.Create.Models;
using System.Collections.Generic;

/// <summary>
/// The int fields are null when left out of the request.
/// </summary>
public sealed class ClauseAtCursorRequest
{
    public string? TemplateId { get; init; }
    public int? TemplateVersion { get; init; }
    public int? ClauseVersion { get; init; }
    /// <summary>The library, when a Create draws on more than one. Omitted, it is the current
    /// library.</summary>
    public string? LibraryId { get; init; }
    public string? From { get; init; }
    /// <summary>
    /// Left out of the request, this is an empty list, not null.
    /// </summary>
    public IReadOnlyList<AnswerDto> Answers { get; init; } = [];
    public string? DocumentId { get; init; }
    public string? MatterId { get; init; }
}

/// <summary>
/// Left out of the request, Clauses is an empty dictionary, so there are no clauses to check.
/// </summary>
public sealed class ClauseUpdatesRequest
{
    /// <summary>The library the clauses are in. Omitted, it is the current library.</summary>
    public string? LibraryId { get; init; }
    /// <summary>Clause ids and the library version of each that is in use.</summary>
    public IReadOnlyDictionary<string, int> Clauses { get; init; } = new Dictionary<string, int>();
}

public sealed class ClauseCompareRequest
{
    public string? Text { get; init; }
    public int? From { get; init; }
    public int? To { get; init; }
    public string? Other { get; init; }
    public string? TemplateId { get; init; }
    public int? TemplateVersion { get; init; }
    /// <summary>As with <see cref="ClauseAtCursorRequest.LibraryId" />.</summary>
    public string? LibraryId { get; init; }
    /// <summary>
    /// Left out of the request, this is an empty list, not null.
    /// </summary>
    public IReadOnlyList<AnswerDto> Answers { get; init; } = [];
}
