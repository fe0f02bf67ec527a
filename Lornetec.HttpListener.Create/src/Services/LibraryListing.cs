/*
 * An immutable record that bundles a Library's publishing state for the bridge. It says whether
 * publishing is allowed and why not, which templates there are and how approval works. It also
 * holds any submissions, or a problem reading them, and the Libraries on offer with the selected
 * one.
 */
using Lornetec.HttpListener.Create.Configuration;
using Lornetec.HttpListener.Create.Transport;
using Lornetec.WebFrame.Abstractions;

namespace Lornetec.HttpListener.Create.Services;

/// <summary>
/// Where one Library's templates are published from, and which Libraries this workstation reads.
/// </summary>
[BridgeContract(typeof(ILibrary))]
public sealed record LibraryListing
{
    public required bool CanPublish { get; init; }

    public string? PublishRefused { get; init; }

    public string? Library { get; init; }

    public LibraryIdentity? Identity { get; init; }

    /// <summary>
    /// Required, so every listing carries a template list, though it may be empty.
    /// </summary>
    public required IReadOnlyList<LibraryListingTemplate> Templates { get; init; }

    public bool FourEyes { get; init; }

    public string? ApproveRefused { get; init; }

    public IReadOnlyList<LibrarySubmission>? Submissions { get; init; }

    public string? SubmissionsProblem { get; init; }

    public IReadOnlyList<LibraryChoice>? Libraries { get; init; }

    public string? Selected { get; init; }

    public int? SourceTemplates { get; init; }

    public string? SourceFolder { get; init; }
}
