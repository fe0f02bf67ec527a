using System;
using System.Collections.Generic;
using Lornetec.HttpListener.Create.Configuration;
using Lornetec.HttpListener.Create.Extensibility;
using Lornetec.HttpListener.Create.Transport;
using Lornetec.WebFrame.Abstractions;

namespace Lornetec.HttpListener.Create.Services
{
    /// <summary>
    /// The Word template a form is made from, as the user chose it: the file name
    /// and the document's bytes as base64.
    /// </summary>
    [BridgeContract(typeof(IWordTemplateFile))]
    public sealed record WordTemplateFile
    {
        /// <summary>
        /// Nothing here checks that the name matches the bytes or ends in a Word extension; the
        /// record holds whatever it is given.
        /// </summary>
        public required string FileName { get; init; }

        /// <summary>
        /// Record equality compares this whole base64 string, so equality checks and hashing cost
        /// time in proportion to the document's size.
        /// </summary>
        public required string DocxBase64 { get; init; }
    }

    /// <summary>
    /// What happened after the author's New/Edit dialog OKs. <see cref="Form"/> is
    /// the saved template; the rest is what the host found worth saying about it.
    /// </summary>
    [BridgeContract(typeof(IDraftSaved))]
    public sealed record DraftSaved
    {
        /// <summary>The saved form.</summary>
        public required Template Form { get; init; }

        /// <summary>
        /// The one sentence a user may be shown for a bad save, or null when the save
        /// went through.
        /// </summary>
        public string? Problem { get; init; }

        /// <summary>
        /// The companion checks for the saved form. Empty when there is nothing to
        /// set up.
        /// </summary>
        public IReadOnlyList<CompanionCheck> Companions { get; init; } = [];

        /// <summary>
        /// The bindings the host declined, with their reasons. Empty when the form
        /// leaves nothing to say.
        /// </summary>
        public IReadOnlyList<BindingProblem> BindingProblems { get; init; } = [];
    }

    /// <summary>
    /// One slot's thumbnail, so a cell can draw as soon as its own slot is ready.
    /// </summary>
    [BridgeContract(typeof(IDraftThumbnail))]
    public sealed record DraftThumbnailView
    {
        /// <summary>Where the caller should look next: tap, ask again, wait, or give up.</summary>
        public required DraftThumbnailState State { get; init; }

        /// <summary>The PNG as base64, when there is one.</summary>
        public string? PngBase64 { get; init; }

        /// <summary>Set with PngBase64.</summary>
        public DateTimeOffset? DrawnAt { get; init; }
    }

    /// <summary>One text slot of an acceptance-test result.</summary>
    [BridgeContract(typeof(ITestSlot))]
    public sealed record DraftTestSlot
    {
        /// <summary>
        /// Required makes every creator set all three members, but it does not stop null from being
        /// assigned; the nullable annotations only warn.
        /// </summary>
        public required string SlotId { get; init; }

        public required string FieldId { get; init; }

        public required string Text { get; init; }
    }

    /// <summary>
    /// What an acceptance test produced: the completed document and every text slot.
    /// </summary>
    [BridgeContract(typeof(ITestResult))]
    public sealed record DraftTestResult
    {
        /// <summary>The merged document.</summary>
        public required string DocxBase64 { get; init; }

        /// <summary>Every text slot.</summary>
        public required IReadOnlyList<DraftTestSlot> Slots { get; init; }
    }

    /// <summary>
    /// What the first-run identity setup produced.
    /// </summary>
    [BridgeContract(typeof(IIdentitySetUp))]
    public sealed record IdentitySetUp
    {
        /// <summary>
        /// The identity, bundled or just minted, or null when there is none.
        /// </summary>
        public LibraryIdentity? Identity { get; init; }

        /// <summary>True when this call minted and wrote the pair.</summary>
        public required bool Created { get; init; }
    }

    /// <summary>What a publish tells back.</summary>
    [BridgeContract(typeof(IPublishResult))]
    public sealed record PublishResult
    {
        /// <summary>The id the document was stamped with.</summary>
        public required string Id { get; init; }

        /// <summary>The version stamped alongside it.</summary>
        public required int Version { get; init; }

        /// <summary>Slot ids that are now retired. Always set; [] when nothing was removed.</summary>
        public required IReadOnlyList<string> RetiredSlots { get; init; }

        /// <summary>The same retirement for fields. Always set, even when empty.</summary>
        public required IReadOnlyList<string> RetiredFields { get; init; }
    }

    /// <summary>A listing of seeds on offer.</summary>
    [BridgeContract(typeof(ISeedListing))]
    public sealed record SeedListing
    {
        /// <summary>
        /// Optional with no default, so it stays null unless the creator sets it.
        /// </summary>
        public string? Pack { get; init; }

        /// <summary>
        /// Required only forces assignment at construction, so an empty list is still allowed and
        /// means no seeds are on offer.
        /// </summary>
        public required IReadOnlyList<SeedOffer> Seeds { get; init; }
    }
}
