/*
 * Two request bodies naming a template, with optional version and library, plus answers; they
 * differ only in clauses, a list of HeldClause or a string-to-integer map.
 */
using Lornetec.HttpListener.Create.Services;

namespace Lornetec.HttpListener.Create.Controllers;

public sealed class ClauseCheckRequest
{
    public string TemplateId { get; init; }
    public int? TemplateVersion { get; init; }
    public string? LibraryId { get; init; }
    /// <summary>
    /// Starts empty, so a body omitting clauses gives an empty list, not null.
    /// </summary>
    public IReadOnlyList<HeldClause> Clauses { get; init; } = Array.Empty<HeldClause>();
    public IReadOnlyList<AnswerDto> Answers { get; init; } = Array.Empty<AnswerDto>();
}

public sealed class ClausePositionsRequest
{
    public string TemplateId { get; init; }
    public int? TemplateVersion { get; init; }
    public string? LibraryId { get; init; }
    /// <summary>
    /// Dictionary keys are unique, so each clause key maps to one integer.
    /// </summary>
    public IReadOnlyDictionary<string, int> Clauses { get; init; } = new Dictionary<string, int>();
    public IReadOnlyList<AnswerDto> Answers { get; init; } = Array.Empty<AnswerDto>();
}
