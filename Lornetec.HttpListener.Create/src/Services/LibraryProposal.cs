using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace Lornetec.HttpListener.Create.Services
{
    /// <summary>
    /// A proposal in the library store, as the designer UI lists it: a design,
    /// a novel version of an existing design, or an added page. A proposal can
    /// be drafted again and again - each draft is a design awaiting the
    /// designer's review, and materializing one is how it becomes a library
    /// design.
    /// </summary>
    public sealed record LibraryProposal
    {
        /// <summary>
        /// Gets the identifier of the proposal - a design's own identifier, or
        /// the <c>Page~</c> identifier of an added page.
        /// </summary>
        public required string Id { get; init; }

        /// <summary>Gets the kind of proposal: design, version or page.</summary>
        public required string Kind { get; init; }

        /// <summary>Gets the name the proposal wears.</summary>
        public required string Name { get; init; }

        /// <summary>Gets who drafted the proposal.</summary>
        public required string By { get; init; }

        /// <summary>Gets when the proposal was drafted.</summary>
        public required DateTimeOffset At { get; init; }

        /// <summary>
        /// Gets the DOCX the proposal was submitted with, when it carried one -
        /// the source of a preview.
        /// </summary>
        public string? Document { get; init; }

        /// <summary>
        /// Gets the proposal's rendering - the page it offers.
        /// </summary>
        public required string Preview { get; init; }

        /// <summary>
        /// Gets the design a version proposal is a version of (absent for other
        /// kinds).
        /// </summary>
        public string? VersionOf { get; init; }

        /// <summary>
        /// Gets any existing design the proposal was judged near - the designer
        /// UI's “looks like an existing design” prompt.
        /// </summary>
        public ProposedDuplicate? Like { get; init; }

        /// <summary>
        /// Gets the submission record's rendering of the proposal's presented
        /// wording, when the record carries one.
        /// </summary>
        public SubmissionWording? Wording { get; init; }
    }

    /// <summary>
    /// The library's proposals, newest first, with any problem the listing met.
    /// </summary>
    public sealed record ProposalListing
    {
        /// <summary>Gets the proposals, newest first.</summary>
        public IReadOnlyList<LibraryProposal> Proposals { get; init; } = Array.Empty<LibraryProposal>();

        /// <summary>
        /// Gets the problem the listing met, or <c>null</c> - the library folder
        /// could not be enumerated, so the list may be empty for that reason
        /// rather than for lack of proposals.
        /// </summary>
        public string? Problem { get; init; }
    }

    /// <summary>
    /// The result of drafting the newest proposal: the draft that now awaits
    /// the designer's review. One proposal drafts again and again while its
    /// submission is unanswered; each draft is a design, and materializing one
    /// is how it becomes a library design - the draft is that design, its
    /// identifier and display name the proposal's own.
    /// </summary>
    public sealed record ProposalDrafted
    {
        /// <summary>Gets the identifier of the draft.</summary>
        public required string Draft { get; init; }

        /// <summary>Gets the problem drafting met, or <c>null</c>.</summary>
        public string? Problem { get; init; }
    }
}
