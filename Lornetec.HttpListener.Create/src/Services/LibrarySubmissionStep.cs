using Lornetec.HttpListener.Create.Transport;
using Lornetec.WebFrame.Abstractions;

namespace Lornetec.HttpListener.Create.Services;

/// <summary>
/// One person's turn in a submission's history.
/// </summary>
///
/// <param name="At">When the turn was recorded.</param>
/// <param name="By">The display name recorded for the submitter or the decider.</param>
/// <param name="Note">An optional note left with the turn.</param>
[BridgeContract(typeof(ISubmissionStep))]
public sealed record LibrarySubmissionStep
{
    /// <summary>
    /// Keeps the offset, so steps recorded in different time zones still compare by the same
    /// instant.
    /// </summary>
    public required DateTimeOffset At { get; init; }

    public required string By { get; init; }

    /// <summary>
    /// By must always be set, while a step with no note leaves this null.
    /// </summary>
    public string? Note { get; init; }
}
