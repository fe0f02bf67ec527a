/*
 * Helper classes nested in TemplateOwnerTools hold, in public fields that callers fill first, the
 * state their methods use. Several of their methods are handed on as delegates. Three of them edit
 * Word content controls with the Open XML SDK: one strips an inline place, one wraps a run of
 * sibling paragraphs in a named block part, and one strips a part while keeping its words. The
 * rest feed filters, a draft layout preview, library and seed listings, and template submission
 * and approval. Those last ones carry a shared library tree, template id and cancellation token
 * into TemplateSubmissions and TemplatePublishing calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Lornetec.HttpListener.Common;
using Lornetec.HttpListener.Create.Configuration;
using Lornetec.HttpListener.Create.Messages;
using Lornetec.Ioc;
using Lornetec.Settings;

namespace Lornetec.HttpListener.Create.Services
{
    public sealed partial class TemplateOwnerTools
    {
        private sealed partial class PlaceRemoval
        {
            /// <summary>
            /// Finds the first content control, across the distinct stories holding the given
            /// paragraphs, whose tag names this place. It refuses with NotFound when there is none,
            /// and with Unprocessable when the control is not inline. Otherwise it lifts the
            /// control's contents out in front of it and deletes the empty control, so the text
            /// stays where it was.
            /// </summary>
            internal void UnwrapSlot(List<Paragraph> paragraphs)
            {
                // Paragraphs from one header, footer or body share a story root, so Distinct stops
                // that story being searched once per paragraph. The matcher delegate is built once
                // and kept in ElementMatcher.
                var element = paragraphs.Select(DelegateCache.Instance.ParagraphStoryRoot)
                    .Distinct().SelectMany(DelegateCache.Instance.StorySdtElements)
                    .FirstOrDefault(ElementMatcher ??= MatchesSlot);

                // The tag is looked for afresh on each call, so a place deleted in Word since it
                // was listed ends up here.
                if (element == null)
                    throw TemplateOwnerTools.Refused(OwnerToolsRefusedException.Kinds.NotFound, "placeNotFound",
                        "That place isn't in the Word file any more.");

                // Only an SdtRun with run content can be unwrapped here; a block-level control
                // spans whole paragraphs and is refused.
                if (!(element is SdtRun run) || run.SdtContentRun == null)
                    throw TemplateOwnerTools.Refused(
                        OwnerToolsRefusedException.Kinds.Unprocessable, "placeNotInLine",
                        "That place is whole paragraphs; take it out in Word.");

                // The children are copied to a list first because removing them changes the live
                // collection. Each child is inserted just before the control, so children A, B, C
                // end up as A, B, C in front of it, in their old order.
                foreach (var child in run.SdtContentRun.ChildElements.ToList())
                {
                    child.Remove();
                    element.InsertBeforeSelf(child);
                }

                element.Remove();
            }

            /// <summary>
            /// SlotTag.Parse yields no value for a tag that is not a slot tag. Such a control never
            /// matches, and a slot tag matches only when both its id and its slot id agree.
            /// </summary>
            internal bool MatchesSlot(SdtElement sdt)
            {
                return SlotTag.Parse(DocumentAssembly.TagOf(sdt)) is { } slot
                       && slot.Item1 == id
                       && slot.Item2 == slotId;
            }
        }

        /// <summary>
        /// Wraps the paragraphs at positions first..last, as resolved by ParagraphAt, in a new
        /// block content control carrying the given alias and tag.
        /// </summary>
        private sealed class ParagraphRangeWrapper
        {
            public int first;

            public int last;

            public string name;

            public string tag;

            internal void WrapParagraphRange(List<Paragraph> paragraphs)
            {
                // A range picked backwards is turned round, so first 5 and last 2 becomes 2..5.
                // This also rewrites the fields themselves.
                if (this.first > this.last)
                    (this.last, this.first) = (this.first, this.last);

                var first = TemplateOwnerTools.ParagraphAt(paragraphs, this.first);
                var last = TemplateOwnerTools.ParagraphAt(paragraphs, this.last);

                // Only the first paragraph is tested for a Body ancestor; the shared-parent check
                // below brings the last one along with it.
                if (first.Ancestors<Body>().FirstOrDefault() == null)
                    throw TemplateOwnerTools.Refused(
                        OwnerToolsRefusedException.Kinds.Unprocessable, "partOutsideBody",
                        "A part is in the body of the document, not a header or footer.");

                // Both ends must sit directly under the same parent, so that the range is one
                // unbroken run of siblings that can be moved into a single block.
                if (ReferenceEquals(first.Parent, last.Parent) == false || first.Parent == null)
                    throw TemplateOwnerTools.Refused(
                        OwnerToolsRefusedException.Kinds.Unprocessable, "partAcrossContainers",
                        "A part is whole paragraphs side by side: pick paragraphs that aren't split between a table and the text round it, or between two parts.");

                // Positions come from the parent's full child list, not the paragraph list. A
                // table lying between the two chosen paragraphs is therefore wrapped as well.
                var siblings = first.Parent.ChildElements.ToList();
                var start = siblings.IndexOf(first);
                var end = siblings.IndexOf(last);

                var content = new SdtContentBlock();
                // The new control is inserted before the first paragraph while that paragraph is
                // still in place, so it lands where the range began. Its id comes from NextSdtId
                // over the same paragraphs.
                first.InsertBeforeSelf(new SdtBlock(new SdtProperties(new SdtAlias { Val = this.name.Trim() },
                    new Tag { Val = this.tag }, new SdtId { Val = TemplateOwnerTools.NextSdtId(paragraphs) }), content));

                // With start 3 and end 5, GetRange takes 5 - 3 + 1 = 3 siblings. Appending them in
                // turn keeps their order inside the new content.
                foreach (var element in siblings.GetRange(start, end - start + 1))
                {
                    element.Remove();
                    content.Append(element);
                }
            }
        }

        private sealed class PartRemoval
        {
            public string id;

            public string regionId;

            /// <summary>
            /// Looks for the part's tag, built by RegionTag.Of, among every content control in the
            /// stories of the given paragraphs, whether block, inline, cell or row. It then moves
            /// the control's content out in front of it and removes the control.
            /// </summary>
            internal void UnwrapRegion(List<Paragraph> paragraphs)
            {
                var tag = RegionTag.Of(this.id, this.regionId);
                // Each paragraph is mapped to the root element of its package part, such as the
                // document body part or a header. Distinct keeps each part from being searched
                // twice.
                var sdt = (from element in from paragraph in paragraphs
                                            select paragraph.Ancestors<OpenXmlPartRootElement>().First()
                          select element).Distinct()
                     .SelectMany(story => story.Descendants<SdtElement>()).FirstOrDefault(candidate => DocumentAssembly.TagOf(candidate) == tag);

                if (sdt == null)
                    throw TemplateOwnerTools.Refused(
                        OwnerToolsRefusedException.Kinds.NotFound, "regionNotFound",
                        "That part isn't in the Word file any more.");

                // The content is taken as the first child of any of the four content kinds. A
                // control with none of them is refused rather than silently deleted.
                var content = sdt.Elements().FirstOrDefault(element =>
                                   element is SdtContentBlock or SdtContentRun or SdtContentCell or SdtContentRow)
                              ?? throw TemplateOwnerTools.Refused(OwnerToolsRefusedException.Kinds.Unprocessable, "partEmpty",
                                  "That part holds nothing to keep.");

                // Back out of the clause, keeping the words.
                foreach (var child in content.ChildElements.ToList())
                {
                    // Moving each child just in front of the control keeps their order, as in
                    // UnwrapSlot.
                    child.Remove();
                    sdt.InsertBeforeSelf(child);
                }

                sdt.Remove();
            }
        }

        private sealed class TagMatcher
        {
            public string tag;

            /// <summary>
            /// A control matches only when its tag equals the stored tag exactly.
            /// </summary>
            internal bool HasTag(SdtElement sdt)
            {
                return DocumentAssembly.TagOf(sdt) == tag;
            }
        }

        private sealed class PlacementFilter
        {
            public HashSet<string> placed;

            public HashSet<string> unplaced;

            /// <summary>
            /// True for a question that is not in the placed set.
            /// </summary>
            internal bool NotPlaced(string question)
            {
                return !placed.Contains(question);
            }

            /// <summary>
            /// A field counts as placeable unless its id is listed in unplaced.
            /// </summary>
            internal bool IsFieldPlaceable(TemplateField field)
            {
                return !unplaced.Contains(field.Id);
            }
        }

        private sealed class LayoutRunner
        {
            public TemplateOwnerTools Owner;

            public CancellationToken cancellationToken;

            public bool styleFound;

            public DocIdRules rules;

            public string text;

            /// <summary>
            /// Reads the template's Word file and builds its thumbnail document, passing the
            /// publisher only when one exists and reports itself available. It stamps a sample
            /// document id and matter into that document under the given rules and lays the result
            /// out. As a side result it sets styleFound, which callers read after awaiting.
            /// </summary>
            internal async Task<DraftLayoutResult> LayoutAsync(Template shown)
            {
                var publisher = Owner._systems.Publisher;
                var available = publisher != null && publisher.IsAvailable
                    ? publisher
                    : null;

                var wordTemplate = await File.ReadAllBytesAsync(shown.WordTemplatePath, cancellationToken).ConfigureAwait(false);
                var source = await Owner.ThumbnailDocumentAsync(available, shown, wordTemplate, cancellationToken).ConfigureAwait(false);

                // When the rules name no style, the style counts as found; otherwise
                // DocIdStamp.TakesStyle checks the source document for it.
                styleFound = rules.Style == null || DocIdStamp.TakesStyle(source, rules.Style);
                return await DraftLayout.OfAsync(
                        DocIdStamp.Apply(source, text, DocIdStamp.Properties(SampleDocId, SampleMatter), rules),
                        cancellationToken, false, null, null)
                    .ConfigureAwait(false);
            }
        }

        private sealed class ClauseOfferContext
        {
            public string clauseId;

            public Template template;

            public Func<TemplateEnumOption, bool> OptionMatcher;

            internal bool RegionMatchesClause(TemplateRegion region)
            {
                return region.Clause == clauseId;
            }

            /// <summary>
            /// A code that names no field of the template gives false. Otherwise it is true when
            /// any of that field's options has this clause id as its code.
            /// </summary>
            internal bool HasOptionForCode(string field)
            {
                TemplateField templateField = template.Field(field);
                
                if (templateField == null)
                    return false;

                // The option predicate is built once and kept in OptionMatcher for later calls.
                return templateField.Options.Any(OptionMatcher ??= OptionHasClause);
            }

            internal bool OptionHasClause(TemplateEnumOption option)
            {
                return option.Code == clauseId;
            }
        }

        private sealed class TemplateIdFilter
        {
            public string templateId;

            /// <summary>
            /// A template matches on an exact id match.
            /// </summary>
            internal bool IsTemplate(Template template)
            {
                return template.Id == this.templateId;
            }
        }

        private sealed class LibraryProposalMapper
        {
            public TemplateOwnerTools Owner;

            public Func<string, string> named;

            public List<ClauseSimilarity.Candidate> library;

            /// <summary>
            /// Turns a stored proposal into its listing view: the proposer's display name, a short
            /// preview, any close library match and the proposal's wording.
            /// </summary>
            internal LibraryProposal ToLibraryProposal(Proposal proposal)
            {
                var view = new LibraryProposal
                {
                    Id = proposal.Id,
                    Kind = proposal.Record.Kind,
                    Name = proposal.Record.Name,
                    By = this.named(proposal.Record.Proposed.By) ?? proposal.Record.Proposed.By,
                    At = proposal.Record.Proposed.At,
                    Document = proposal.Record.Document,
                    Preview = proposal.Record.Text.Length > PreviewLength
                        ? proposal.Record.Text.Substring(0, PreviewLength).TrimEnd() + "…"
                        : proposal.Record.Text,
                    VersionOf = proposal.Record.VersionOf
                };

                // The proposal text's shingles are compared with the library candidates, with 0.7
                // passed to Closest. When a candidate comes back, its similarity is rounded to two
                // places, so 0.8349 shows as 0.83.
                if (ClauseSimilarity.Closest(ClauseSimilarity.Shingles(proposal.Record.Text), this.library, 0.7) is var close && close != null)
                    view.Like = new ProposedDuplicate
                    {
                        Id = close.Value.Item1.Id,
                        Name = close.Value.Item1.Name,
                        Similarity = Math.Round(close.Value.Item2, 2)
                    };

                view.Wording = this.Owner.ProposalWording(proposal.Record);
                return view;
            }
        }

        private sealed class SeedOfferMapper
        {
            public TemplateOwnerTools Owner;

            public HashSet<string> drafts;

            internal (SeedEntry, string) PairWithState(SeedEntry seed)
            {
                // Pairs each seed with the state StateOf gives it against the set of template ids
                // that have drafts.
                return (seed, this.Owner.StateOf(seed, this.drafts));
            }

            internal SeedOffer ToSeedOffer((SeedEntry, string) entry)
            {
                return new SeedOffer
                {
                    Id = entry.Item1.Id,
                    Name = entry.Item1.Name,
                    Kind = entry.Item1.Kind,
                    Summary = entry.Item1.Summary,
                    Version = entry.Item1.Version,
                    Basis = entry.Item1.Basis,
                    Notes = entry.Item1.Notes,
                    SignOff = entry.Item1.SignOff,
                    State = entry.Item2,
                    TakenVersion = entry.Item2 is "update" or "changed"
                        ? this.Owner._templates.Find(entry.Item1.Id)?.Seed?.Version
                        : null
                };
            }
        }

        private sealed class SubmitContext
        {
            public string id;

            public CancellationToken cancellationToken;

            public Template version;

            public ILibraryPublisher publisher;

            public Func<TemplateCurrent, SubmissionRecord> record;

            public TemplateCurrent current;

            public byte[] wordTemplate;

            public TemplateThumbnail thumbnail;

            internal Task<string> SubmitTemplate()
            {
                // The record delegate is run against current at call time, so current must be set
                // before this is called.
                return TemplateSubmissions.SubmitAsync(this.publisher, this.id,
                    this.record(this.current), this.version, this.wordTemplate, this.cancellationToken, this.thumbnail);
            }
        }

        private sealed class SubmissionLister
        {
            public LibraryTree tree;

            public SubmitContext Submit;

            public Func<Task<IReadOnlyList<LibraryItem>>> SubmissionsCall;

            internal Task<IReadOnlyList<LibraryItem>> ListSubmissions()
            {
                // Submissions sit under the template id, so id "t1" lists "t1/submissions".
                // Versions below use "t1/versions/" plus the version string.
                return this.tree.ListAsync(this.Submit.id + "/submissions", this.Submit.cancellationToken);
            }

            internal Task<TemplateCurrent> LoadCurrent()
            {
                return TemplateSubmissions.CurrentAsync(this.tree, this.Submit.id, this.Submit.cancellationToken);
            }

            internal Task<IReadOnlyList<LibraryItem>> ListVersions()
            {
                return this.tree.ListAsync(this.Submit.id + "/versions/" + this.Submit.version.Version,
                    this.Submit.cancellationToken);
            }
        }

        private sealed class FolderScope
        {
            public LibraryItem folder;

            public SubmissionLister Lister;

            internal Task<Submission> ReadSubmission()
            {
                // The folder's name picks which submission of the template is read.
                return TemplateSubmissions.ReadAsync(this.Lister.tree, this.Lister.Submit.id, this.folder.Name,
                    this.Lister.Submit.cancellationToken);
            }
        }

        private sealed class ApprovalContext
        {
            public string templateId;

            public CancellationToken cancellationToken;

            public Submission submission;

            public ILibraryPublisher publisher;

            public TemplateOwnerTools Owner;

            public LibraryPerson me;

            internal Task<bool> ApproveDecision()
            {
                // Records an "approved" decision by the current person, with null passed as the
                // decision's third argument.
                return TemplateSubmissions.DecideAsync(this.publisher, this.submission,
                    this.Owner.Decision("approved", this.me, null), this.cancellationToken);
            }
        }

        private sealed class DecisionLoader
        {
            public LibraryTree tree;

            public ApprovalContext Approval;

            internal Task<TemplateCurrent> LoadCurrentForDecision()
            {
                // This and the loaders below share the tree with the approval's template id,
                // submission and cancellation token.
                return TemplateSubmissions.CurrentAsync(this.tree, this.Approval.templateId, this.Approval.cancellationToken);
            }

            internal Task<ValueTuple<Template, byte[]>?> LoadFiles()
            {
                return TemplateSubmissions.FilesAsync(this.tree, this.Approval.submission, this.Approval.cancellationToken);
            }

            internal Task<TemplateThumbnail> LoadThumbnail()
            {
                return TemplateSubmissions.ThumbnailAsync(this.tree, this.Approval.submission, this.Approval.cancellationToken);
            }
        }

        private sealed class SubmissionContext
        {
            public TemplateCurrent now;

            public DecisionLoader Loader;

            internal async Task<bool> RetireSuperseded()
            {
                // Retires the version held in now, passing on the submission's SupersededBy value.
                // It returns true once that completes; a failure surfaces as the task's exception.
                await TemplatePublishing.RetireAsync(this.Loader.Approval.publisher, this.Loader.Approval.templateId, this.now.Version,
                    this.Loader.Approval.cancellationToken,
                    this.Loader.Approval.submission.Record.SupersededBy).ConfigureAwait(false);

                return true;
            }
        }

        private sealed class FileLoader
        {
            public LibraryTree tree;

            public Submission submission;

            public CancellationToken cancellationToken;

            internal Task<ValueTuple<Template, byte[]>?> LoadSubmissionFiles()
            {
                return TemplateSubmissions.FilesAsync(this.tree, this.submission, this.cancellationToken);
            }
        }

        private sealed class DraftDocumentLoader
        {
            public TemplateOwnerTools Owner;

            public string id;

            public string hash;

            /// <summary>
            /// Reads the draft's current hash through the owner.
            /// </summary>
            internal string GetDraftHash()
            {
                return this.Owner.DraftHash(this.id);
            }

            internal Task<byte[]?> LoadDraftDocument(CancellationToken cancellationToken)
            {
                // Loads the draft with the stored hash field, not with a fresh GetDraftHash call.
                return this.Owner.DraftDocumentAsync(this.id, this.hash, cancellationToken);
            }
        }

        private sealed partial class LibraryAuthoringScope
        {
            public TemplateOwnerTools Owner;

            public HashSet<string> drafts;

            public Dictionary<string, LibrarySubmission> submitted;

            public Func<string, string> named;

            public Func<Template, LibraryListingVersion> VersionSelector;

            /// <summary>
            /// The draft form is read only for ids in drafts. Submission is null when the id has no
            /// entry in submitted.
            /// </summary>
            internal (string, Template latest, Template draft, LibrarySubmission? submission) BuildEntry(string id)
            {
                return (id,
                    Owner.LatestVersion(id),
                    this.drafts.Contains(id) ? this.Owner.ReadDraftForm(id) : null,
                    this.submitted.GetValueOrDefault(id));
            }
        }
    }
}
