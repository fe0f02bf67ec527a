namespace Lornetec.HttpListener.Create.Configuration;

/// <summary>One proposal in the library's <c>_proposals</c> folder: its id (the folder's name), what the lawyer sent,
/// and what the library's owners decided, if they have.</summary>
public sealed record Proposal(string Id, ProposalRecord Record, ProposalDecision? Decision)
{
    /// <summary>Whether no owner has decided it yet.</summary>
    public bool IsPending => Decision == null;
}

/// <summary>What a lawyer sent for the clause library: <c>proposal.json</c>.</summary>
public sealed record ProposalRecord
{
    /// <summary>The kinds of thing a lawyer may propose; a proposal's id starts with its kind.</summary>
    public static readonly IReadOnlySet<string> Kinds = new HashSet<string>(StringComparer.Ordinal) { "clause" };

    public required string Kind { get; init; }

    public required string Name { get; init; }

    /// <summary>The clause's words as selected in Word.</summary>
    public required string Text { get; init; }

    /// <summary>The document it was taken from, where the lawyer named one.</summary>
    public string? Document { get; init; }

    /// <summary>The library clause this is a new version of, where it is one.</summary>
    public string? VersionOf { get; init; }

    public required SubmissionStep Proposed { get; init; }
}

/// <summary>What became of a proposal: <c>decision.json</c>, written once by whoever decides first.</summary>
public sealed record ProposalDecision
{
    /// <summary>"drafted" or "declined".</summary>
    public required string Outcome { get; init; }

    public required SubmissionStep Decided { get; init; }

    /// <summary>The draft the proposal was made into, when drafted.</summary>
    public string? Draft { get; init; }
}
