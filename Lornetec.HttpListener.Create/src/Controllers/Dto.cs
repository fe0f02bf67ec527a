namespace Lornetec.HttpListener.Create.Controllers;

// the HTTP wire vocabulary.

/// <summary>The clause updates.</summary>
public sealed record ClauseUpdates(IReadOnlyList<Services.ClauseUpdate> Updates);

/// <summary>A clause compared against another.</summary>
public sealed record ClauseCompared(
    string ClauseId,
    string Name,
    int From,
    int? To,
    string? Against,
    string? OtherClauseId,
    string? OtherName,
    int Changes,
    string Summary,
    IReadOnlyList<Services.RedlineSegment> Segments);

/// <summary>Clauses the caller holds a position on.</summary>
public sealed record HeldPositions(IReadOnlyList<HeldPosition> Positions);

/// <summary>One clause the caller holds a position on.</summary>
public sealed record HeldPosition(
    string ClauseId,
    int Version,
    string Name,
    string Position,
    string NegotiationNotes,
    ClauseRef Preferred,
    IReadOnlyList<PositionMember> Members,
    Configuration.PlaybookVerdict Playbook);
