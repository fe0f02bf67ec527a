namespace Lornetec.HttpListener.Create.Controllers;

// the wire shapes of the dictionary and word-frequency bodies live here so the OpenAPI
// schema names them instead of inlining an anonymous object.

/// <summary>One value's tally, for the top-values list.</summary>
public sealed record TagCount(string Tag, int Count);

/// <summary>One clause's placed output — its bytes plus what resolution surfaced.</summary>
public sealed record PlacedClause(
    string ClauseId,
    int Version,
    string Name,
    string Ooxml,
    IReadOnlyList<string> Unanswered,
    IReadOnlyList<AnswerDto> Defaulted);
