using Lornetec.HttpListener.Create.Transport;
using Lornetec.WebFrame.Abstractions;

namespace Lornetec.HttpListener.Create.Services;

/// <summary>
/// What a submission put into the library.
/// </summary>
///
/// <param name="Id">The submission's history key in the library.</param>
/// <param name="TemplateId">The template's address as the user's machine made it.</param>
/// <param name="Action">What the library now holds for the submission.</param>
/// <param name="Kind">Which part of the comparison the submission changes.</param>
/// <param name="Version">The version an approval raised the stored template to, when one was raised.</param>
/// <param name="DraftRestored">Whether an open draft was brought back beside the published file.</param>
[BridgeContract(typeof(ISubmissionResult))]
public sealed record SubmissionResult
{
    public required string Id { get; init; }

    public required string TemplateId { get; init; }

    /// <summary>
    /// What the library now holds, which is not necessarily the proposal outcome shown in
    /// LibrarySubmission.Action.
    /// </summary>
    public required string Action { get; init; }

    public string? Kind { get; init; }

    /// <summary>
    /// Null whenever no approval raised a version.
    /// </summary>
    public int? Version { get; init; }

    /// <summary>
    /// Defaults to false, so a result that never sets it reports that no draft was brought back.
    /// </summary>
    public bool DraftRestored { get; init; }
}
