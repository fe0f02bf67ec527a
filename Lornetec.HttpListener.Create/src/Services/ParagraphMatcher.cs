using System.Buffers;
using System.Text.RegularExpressions;

namespace Lornetec.HttpListener.Create.Services;

/// <summary>A flat paragraph the caller lifted out of whatever host it runs in.</summary>
public sealed class ParagraphCandidate
{
    /// <summary>Offsets must mean the same thing to the caller's own parser.</summary>
    public int Start { get; init; }

    public int End { get; init; }

    /// <summary>
    /// Defaults to empty, so Text is never null unless a caller sets it to null.
    /// </summary>
    public string Text { get; init; } = string.Empty;
}

public sealed record MatchedAnswer(string FieldId, string Value);

public sealed class ParagraphMatchClause
{
    public required string ClauseId { get; init; }

    public required int Version { get; init; }

    public required string Name { get; init; }

    public required double Score { get; init; }

    public required string Reads { get; init; }

    public ParagraphMatchOutOfDate? OutOfDate { get; init; }

    public int Changes { get; init; }

    /// <summary>
    /// Defaults to an empty list, unlike Segments, which stays null when unset.
    /// </summary>
    public IReadOnlyList<MatchedAnswer> Answers { get; init; } = [];

    public string? Summary { get; init; }

    public IReadOnlyList<RedlineSegment>? Segments { get; init; }

    public string? Position { get; init; }

    public ClauseSuccessor? Preferred { get; init; }
}

/// <summary>How a matched paragraph stands against the clause's version.</summary>
public sealed record ParagraphMatchOutOfDate(int Version, bool Edited, int Changes, bool MustUpdate, string Reason);

public sealed class ParagraphMatchResult
{
    /// <summary>
    /// Start and End use the same offsets as the candidate, so they only make sense to the caller's
    /// parser.
    /// </summary>
    public int Start { get; init; }

    public int End { get; init; }

    /// <summary>Absent when the paragraph matches no clause.</summary>
    public ParagraphMatchClause? Match { get; init; }
}
