using Lornetec.HttpListener.Create.Transport;
using Lornetec.WebFrame.Abstractions;

namespace Lornetec.HttpListener.Create.Services;

/// <summary>
/// A request to add a template to the shared template library, as the library reviewer sees it.
/// </summary>
///
/// <param name="Id">The submission's history key in the template library.</param>
/// <param name="TemplateId">
/// The template's address. It is made on the user's machine and is not proof of identity.
/// </param>
/// <param name="Name">The template's Collection name.</param>
/// <param name="Kind">
/// Which part of the comparison it changes: the form or the document it draws on.
/// </param>
/// <param name="Action">The outcome of the proposal the submission was drawn from.</param>
/// <param name="Version">
/// The version the proposal wrote into the builder, where it wrote one.
/// </param>
/// <param name="BasedOn">The newest version of this template already in the library from the outset.</param>
/// <param name="SupersededBy">
/// The newer pending submission that makes this one stale. Null while nothing newer stands.
/// </param>
/// <param name="MustUpdate">A label for what keeps this submission stale, such as Pending.</param>
/// <param name="Submitted">Who put it forward and when.</param>
/// <param name="State">Approved, rejected, or waiting for a decision.</param>
/// <param name="Decided">
/// Who decided it and when. Null while the submission is still waiting.
/// </param>
/// <param name="Yours">
/// Whether the signed-in user holds the fingerprint that made the submission.
/// </param>
/// <param name="Stale">Whether something newer stands over the version this submission carries.</param>
[BridgeContract(typeof(ILibrarySubmission))]
public sealed record LibrarySubmission
{
    public required string Id { get; init; }

    /// <summary>
    /// Only as reliable as the machine that made it, so matching submissions on this value alone
    /// does not show they share a submitter.
    /// </summary>
    public required string TemplateId { get; init; }

    public required string Name { get; init; }

    public string? Kind { get; init; }

    public required string Action { get; init; }

    /// <summary>
    /// Null when the proposal wrote no version, so a missing value must not be read as version
    /// zero.
    /// </summary>
    public int? Version { get; init; }

    public int? BasedOn { get; init; }

    public string? SupersededBy { get; init; }

    public string? MustUpdate { get; init; }

    /// <summary>
    /// Submitted is required at creation, while Decided stays optional so a waiting submission can
    /// be built without a decider.
    /// </summary>
    public required LibrarySubmissionStep Submitted { get; init; }

    /// <summary>
    /// A free string rather than an enum, so comparisons depend on exact text.
    /// </summary>
    public required string State { get; init; }

    public LibrarySubmissionStep? Decided { get; init; }

    public bool Yours { get; init; }

    /// <summary>
    /// Set on its own rather than computed from SupersededBy, so whoever builds the record must
    /// keep the two in agreement.
    /// </summary>
    public bool Stale { get; init; }
}
