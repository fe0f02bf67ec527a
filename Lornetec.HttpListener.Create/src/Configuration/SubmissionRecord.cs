/*
 * Records what a submission asks for, which is publishing or retiring a named entry with optional
 * kind, version, base and successor details, and the step that submitted it. A separate decision
 * record holds how the submission was closed.
 */
using System;

namespace Lornetec.HttpListener.Create.Configuration;

public sealed record class SubmissionRecord
{
    public const string Publish = "publish";
    public const string Retire = "retire";

    public required string Action { get; init; }
    public required string Name { get; init; }
    public string? Kind { get; init; }
    public int? Version { get; init; }
    public TemplateCurrent? BasedOn { get; init; }
    public string? SupersededBy { get; init; }
    public string? MustUpdate { get; init; }
    public required SubmissionStep Submitted { get; init; }
}

/// <summary>
/// Outcome is kept as a plain string, and the constants give its three expected values.
/// </summary>
public sealed record class SubmissionDecision
{
    public const string Approved = "approved";
    public const string Rejected = "rejected";
    public const string Withdrawn = "withdrawn";

    public required string Outcome { get; init; }
    public required SubmissionStep Decided { get; init; }
}
