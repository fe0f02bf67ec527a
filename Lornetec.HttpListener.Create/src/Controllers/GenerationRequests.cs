using System.Text.Json.Serialization;
using Lornetec.HttpListener.Create.Configuration;
using Lornetec.HttpListener.Create.Services;
using Microsoft.AspNetCore.Mvc;


namespace Lornetec.HttpListener.Create.Controllers;

/// <summary>
/// A clause's reference and its friendly name.
/// </summary>
/// <param name="Id">Reference of the clause.</param>
/// <param name="Name">Friendly name of the clause.</param>
public sealed record ClauseRef(string Id, string Name);

/// <summary>
/// One position held for a clause.
/// </summary>
/// <param name="ClauseId">Reference of the clause the position belongs to.</param>
/// <param name="Name">Friendly name of the clause.</param>
/// <param name="Version">Version of the position.</param>
/// <param name="Position">The position's own text.</param>
/// <param name="NegotiationNotes">Negotiation notes for the position.</param>
/// <param name="Playbook">The playbook stance of the position.</param>
public sealed record PositionMember(
    string ClauseId,
    string Name,
    int Version,
    string Position,
    string? NegotiationNotes,
    PlaybookVerdict Playbook);

/// <summary>
/// Request body for the paragraph-match endpoint.
/// </summary>
public sealed class ParagraphMatchRequest
{
    /// <summary>
    /// An omitted Candidates property leaves this empty list rather than null.
    /// </summary>
    public IReadOnlyList<ParagraphCandidate> Candidates { get; init; } =
        Array.Empty<ParagraphCandidate>();
}

/// <summary>
/// One answered prefill field.
/// </summary>
public sealed class AnswerDto
{
    /// <summary>
    /// Being required, this makes System.Text.Json reject an answer whose JSON has no FieldId,
    /// instead of leaving the id null.
    /// </summary>
    public required string FieldId { get; init; }
    public string? Source { get; init; }
    public string? From { get; init; }
    /// <summary>
    /// An answer sent without a value reads as an empty string, not null.
    /// </summary>
    public string Value { get; init; } = string.Empty;
}

/// <summary>Request body for the prefill endpoints.</summary>
public sealed class PrefillRequest
{
    /// <summary>
    /// Required, so a body that leaves out the template fails deserialization.
    /// </summary>
    public required string TemplateId { get; init; }
    public string? MatterId { get; init; }
    public string? LibraryId { get; init; }
    public string? AuthorId { get; init; }
    /// <summary>
    /// Omitted answers give an empty list rather than null.
    /// </summary>
    public IReadOnlyList<AnswerDto> Answers { get; init; } = Array.Empty<AnswerDto>();
}

/// <summary>Request body for the generate endpoint.</summary>
public sealed class GenerateRequestDto
{
    public required string TemplateId { get; init; }
    public string? MatterId { get; init; }
    /// <summary>
    /// Both flags are false when the body omits them.
    /// </summary>
    public bool Draft { get; init; }
    public bool NewDocument { get; init; }
    public IReadOnlyList<AnswerDto> Answers { get; init; } = Array.Empty<AnswerDto>();
}
