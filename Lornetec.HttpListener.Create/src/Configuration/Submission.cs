/*
 * A submission against a template; it reads as pending until a decision records its outcome.
 */
namespace Lornetec.HttpListener.Create.Configuration;

public sealed record class Submission(
    string TemplateId,
    string Id,
    SubmissionRecord Record,
    SubmissionDecision? Decision)
{
    public const string Pending = "pending";

    public string State => Decision?.Outcome ?? Pending;
    public bool IsPending => Decision == null;
}
