/*
 * Handles a template owner's work on library submissions and draws the first-page thumbnail of the
 * draft kept on this computer. The submission operations read a library tree from the publisher
 * and look the submission up, refusing with a NotFound error when it is absent. They then restore
 * the submission as the draft, redline its Word template's clauses against the version it was
 * based on, or fetch its stored thumbnail. Draft thumbnails are keyed by a hash of the draft's
 * form and Word template; every request passes that hash together with callbacks that re-hash and
 * rebuild the document, so a stale draft yields no document. Drawings for published versions and
 * submissions are queued under a string key and filed back to the library once drawn.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Text.Json;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Office2013.Word;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Lornetec.HttpListener.Create.Configuration;
using Lornetec.HttpListener.Create.Extensibility;
using Lornetec.HttpListener.Create.Models;
using Lornetec.HttpListener.Create.Sources;
using Lornetec.WebFrame.Abstractions;
using Path = System.IO.Path;

namespace Lornetec.HttpListener.Create.Services
{
    /// <summary>
    /// The work a template owner does on drafts, submissions and published versions
    /// in the template library.
    /// </summary>
    public sealed partial class TemplateOwnerTools
    {
        // Reopens a rejected or withdrawn submission as the draft on this computer.
        public async Task<DraftSaved> EditAgainAsync(string templateId, string submissionId, CancellationToken cancellationToken)
        {
            ILibraryPublisher publisher = FourEyesPublisher();
            // A draft already present for this template id refuses the reopen as a conflict before
            // the library is even read.
            if (ReadDraftForm(templateId) is not null)
            {
                throw new OwnerToolsRefusedException(OwnerToolsRefusedException.Kinds.Conflict, "draftExists",
                    "There is a draft of it on this computer already. Carry on with that one, or publish it first.");
            }

            using LibraryTree tree = await TreeAsync(publisher, cancellationToken).ConfigureAwait(false);
            Submission submission = await FindAsync(tree, templateId, submissionId, cancellationToken).ConfigureAwait(false);
            // A submission passes only when it is no longer pending, its state is not "approved"
            // and its record's action is "publish"; a rejected or withdrawn publish qualifies,
            // while any other action is refused here.
            if (submission.IsPending || submission.State == "approved" || submission.Record.Action != "publish")
            {
                throw new OwnerToolsRefusedException(OwnerToolsRefusedException.Kinds.Conflict, "submissionNotReturned",
                    "Only a rejected or withdrawn version can be edited again.");
            }

            // RestoreDraftAsync returning null means the submission's files could not be found, so
            // the error is reported as NotFound with the code "submissionIncomplete", not as a
            // conflict.
            return await RestoreDraftAsync(tree, submission, cancellationToken).ConfigureAwait(false)
                ?? throw new OwnerToolsRefusedException(OwnerToolsRefusedException.Kinds.NotFound, "submissionIncomplete",
                    $"The submission of '{submission.Record.Name}' is missing its files in the library.");
        }

        // What a submission changes against the version it was based on.
        public async Task<SubmissionChanges> ChangesAsync(string templateId, string submissionId, CancellationToken cancellationToken)
        {
            using LibraryTree tree = await TreeAsync(Publisher("This computer has no template library to read."), cancellationToken).ConfigureAwait(false);
            Submission submission = await FindAsync(tree, templateId, submissionId, cancellationToken).ConfigureAwait(false);
            TemplateCurrent basedOn = submission.Record.BasedOn;
            // With no BasedOn record, published stays null and Wording compares the submission
            // against empty standard text.
            Template published = basedOn is null ? null : _templates.Find(templateId, basedOn.Version);
            // Only a publish submission carries a form and a Word template, so any other action
            // gets a result with just the published version.
            if (submission.Record.Action != "publish")
            {
                return new() { Published = published };
            }

            var files = await LibraryAsks(() => TemplateSubmissions.FilesAsync(tree, submission, cancellationToken)).ConfigureAwait(false);
            // A null result from the library (either from LibraryAsks or from FilesAsync) also
            // leaves Form and Wording unset; otherwise Item1 is the submitted form and Item2 the
            // bytes of its Word template.
            if (files is not { } found)
            {
                return new() { Published = published };
            }

            return new() { Form = found.Item1, Published = published, Wording = Wording(published, found.Item2) };
        }

        public SubmissionChanges VersionChanges(string id, int from, int to)
        {
            // Version `from` is the base of the comparison and version `to` the changed side,
            // whose Word template is read from its WordTemplatePath on disk.
            Template published = Version(id, from);
            Template form = Version(id, to);
            return new() { Form = form, Published = published, Wording = Wording(published, System.IO.File.ReadAllBytes(form.WordTemplatePath)) };
        }

        public async Task<byte[]> SubmissionThumbnailAsync(string templateId, string submissionId, bool small, CancellationToken cancellationToken)
        {
            ILibraryPublisher publisher = _systems.Publisher;
            // A missing or unavailable publisher gives null rather than an error, as does a tree
            // that LibraryAsks could not read.
            if (publisher is null || !publisher.IsAvailable)
            {
                return null;
            }

            using LibraryTree tree = await LibraryAsks(() => publisher.TreeAsync(cancellationToken)).ConfigureAwait(false);
            return tree is null
                ? null
                : await LibraryAsks(() => TemplateSubmissions.ThumbnailFileAsync(tree, templateId, submissionId, small, cancellationToken)).ConfigureAwait(false);
        }

        // The redline of a Word template's clauses against the published standard, or null
        // when the comparison cannot be made.
        private static SubmissionWording Wording(Template published, byte[] wordTemplate)
        {
            // The document is opened read-only over a non-writable MemoryStream, so the caller's
            // bytes are never modified.
            try
            {
                using WordprocessingDocument document = WordprocessingDocument.Open(new System.IO.MemoryStream(wordTemplate, false), false, WordFile.Settings);
                // When there is no published version, the standard side of the redline is the
                // empty string.
                ClauseComparison comparison = ClauseRedline.Compare(published is null ? "" : ClauseText.Standard(published), ClauseText.Of(ClauseBlocks.Body(document)));
                return new() { Changes = comparison.Changes, Summary = comparison.Summary, Segments = comparison.Segments };
            }
            catch (Exception e) when (e is ComparisonUnavailableException || e is System.IO.IOException || WordFile.Unreadable(e))
            {
                return null;
            }
        }

        /// <summary>
        /// A null from either LibraryAsks or ReadAsync ends in the same "submissionNotFound"
        /// refusal, so callers can rely on a non-null submission.
        /// </summary>
        private static async Task<Submission> FindAsync(LibraryTree tree, string templateId, string submissionId, CancellationToken cancellationToken) =>
            await LibraryAsks(() => TemplateSubmissions.ReadAsync(tree, templateId, submissionId, cancellationToken)).ConfigureAwait(false)
            ?? throw new OwnerToolsRefusedException(OwnerToolsRefusedException.Kinds.NotFound, "submissionNotFound",
                "That submission is not in the library. Read the library again.");

        /// <summary>
        /// Returns the submission only while it has no decision; once one is recorded, the refusal
        /// names who decided it and the recorded outcome.
        /// </summary>
        private static async Task<Submission> PendingAsync(LibraryTree tree, string templateId, string submissionId, CancellationToken cancellationToken)
        {
            Submission submission = await FindAsync(tree, templateId, submissionId, cancellationToken).ConfigureAwait(false);
            SubmissionDecision decision = submission.Decision;
            if (decision is not null)
            {
                throw new OwnerToolsRefusedException(OwnerToolsRefusedException.Kinds.Conflict, "alreadyDecided",
                    $"{decision.Decided.By} has already {decision.Outcome} it.");
            }

            return submission;
        }

        private static async Task DecideAsync(ILibraryPublisher publisher, Submission submission, SubmissionDecision decision, CancellationToken cancellationToken)
        {
            // A false result means the decision could not be stored because another one got there
            // first; it is refused with the same "alreadyDecided" code that PendingAsync uses.
            if (!await LibraryAsks(() => TemplateSubmissions.DecideAsync(publisher, submission, decision, cancellationToken)).ConfigureAwait(false))
            {
                throw new OwnerToolsRefusedException(OwnerToolsRefusedException.Kinds.Conflict, "alreadyDecided",
                    "Someone decided it a moment ago. Read the library again.");
            }
        }

        /// <summary>
        /// The step is stamped with the clock's local time and the person's name and id; the reason
        /// defaults to null.
        /// </summary>
        private SubmissionDecision Decision(string outcome, LibraryPerson by, string reason = null) =>
            new()
            {
                Outcome = outcome,
                Decided = new SubmissionStep(_clock.GetLocalNow(), by.Name, by.Id, reason),
            };

        /// <summary>
        /// Three cases: no current record, a current record with status "retired" (for example
        /// version 4 gives "it was retired at version 4"), and any other status, which reads
        /// "version N is now current".
        /// </summary>
        private static string Describe(TemplateCurrent current) =>
            current is null ? "it is no longer in the library"
            : current.Status == "retired" ? $"it was retired at version {current.Version}"
            : $"version {current.Version} is now current";

        /// <summary>
        /// Expression-bodied, so every access calls DraftThumbnails.Of with whatever
        /// _systems.Thumbnails holds at that moment.
        /// </summary>
        private DraftThumbnails PageOne => DraftThumbnails.Of(_systems.Thumbnails);

        /// <summary>
        /// Hashes the draft folder's form and Word template; callers take a null hash as meaning
        /// there is no draft to draw.
        /// </summary>
        private string DraftHash(string id) => DraftThumbnails.HashOf(DraftFolder(id), DraftForm, DraftWordTemplate);

        private void DraftChanged(string id, bool now = false)
        {
            string hash = DraftHash(id);
            if (hash is not null)
            {
                // The hash taken now, a callback that re-hashes later and a builder bound to this
                // hash are passed together, so the thumbnail service can compare the two hashes
                // and the builder can reject a draft that has moved on.
                PageOne.Changed(DraftFolder(id), hash, now, () => DraftHash(id), token => DraftDocumentAsync(id, hash, token));
            }
        }

        private void TestsChanged(string id)
        {
            // Previews are forgotten before the redraw is requested under the draft's current
            // hash.
            ForgetPreviews(id);
            string hash = DraftHash(id);
            if (hash is not null)
            {
                PageOne.Redraw(DraftFolder(id), hash, () => DraftHash(id), token => DraftDocumentAsync(id, hash, token));
            }
        }

        public DraftThumbnailView DraftThumbnail(string id, bool small, bool now)
        {
            // Validates the id before any path is built from it.
            RequireTemplateId(id);
            string hash = DraftHash(id);
            if (hash is null)
            {
                return null;
            }

            // The latest stored image is read only in the Ready or Drawing states; because Latest
            // takes no hash, an image shown during Drawing may come from an earlier draft, and its
            // DrawnAt time says when it was drawn.
            DraftThumbnailState state = PageOne.Ask(DraftFolder(id), hash, now, () => DraftHash(id), token => DraftDocumentAsync(id, hash, token));
            (byte[], DateTimeOffset)? latest = state is DraftThumbnailState.Ready or DraftThumbnailState.Drawing
                ? DraftThumbnails.Latest(DraftFolder(id), small)
                : null;
            // In other states, or when nothing is stored yet, PngBase64 and DrawnAt are both null.
            return new DraftThumbnailView
            {
                State = state,
                PngBase64 = latest is { } drawn ? Convert.ToBase64String(drawn.Item1) : null,
                DrawnAt = latest?.Item2,
            };
        }

        // The draft as the next version would publish it, for drawing its first page;
        // null when the draft is gone or changed since the hash was taken.
        private async Task<byte[]> DraftDocumentAsync(string id, string hash, CancellationToken cancellationToken)
        {
            Template draft = ReadDraftForm(id);
            // Both the draft form and its Word template file must exist, otherwise there is
            // nothing to draw.
            if (draft is null || !System.IO.File.Exists(DraftPath(id, DraftWordTemplate)))
            {
                return null;
            }

            byte[] wordTemplate = await System.IO.File.ReadAllBytesAsync(DraftPath(id, DraftWordTemplate), cancellationToken).ConfigureAwait(false);
            // Re-hashing after the read ensures the bytes just read belong to the hash this
            // drawing was requested for; an edit in between returns null rather than drawing
            // mismatched content.
            if (DraftHash(id) != hash)
            {
                return null;
            }

            // Builds the version that publishing would create from the draft, its slots and the
            // latest version number of this template.
            Template version = TemplatePublishing.NextVersion(draft, draft.Slots, LatestVersion(id));
            ILibraryPublisher publisher = _systems.Publisher;
            // An unavailable publisher is passed as null rather than skipped, so the document is
            // still built.
            return await ThumbnailDocumentAsync(publisher is { IsAvailable: true } ? publisher : null, version, wordTemplate, cancellationToken).ConfigureAwait(false);
        }

        private (string, TemplateThumbnail) ReadyPageOne(string id)
        {
            string hash = DraftHash(id);
            // Pairs the current hash with the cached thumbnail for exactly that hash; with no
            // draft, both are null.
            return hash is null ? (null, null) : (hash, DraftThumbnails.Cached(DraftFolder(id), hash));
        }

        private void DrawPublishedLater(ILibraryPublisher publisher, Template version, byte[] wordTemplate, string hash)
        {
            // The key separates queued drawings by publisher, template and version, for example
            // "publish:<publisher>:t1:3"; the thumbnail is filed without a cancellation token, and
            // AfterPublish runs only when filing returns true and a hook is set.
            PageOne.After($"publish:{publisher.Description}:{version.Id}:{version.Version}", hash,
                token => Drawable(ThumbnailDocumentAsync(publisher, version, wordTemplate, token)),
                async drawn =>
                {
                    if (await TemplatePublishing.FileLateThumbnailAsync(publisher, version.Id, version.Version, drawn, CancellationToken.None).ConfigureAwait(false)
                        && _systems.AfterPublish is { } afterPublish)
                    {
                        await afterPublish(CancellationToken.None).ConfigureAwait(false);
                    }
                });
        }

        private void DrawSubmittedLater(ILibraryPublisher publisher, Template version, byte[] wordTemplate, string submissionId, string hash)
        {
            // Keyed by submission id instead of version, and filing the thumbnail has no follow-up
            // hook.
            PageOne.After($"submission:{publisher.Description}:{version.Id}:{submissionId}", hash,
                token => Drawable(ThumbnailDocumentAsync(publisher, version, wordTemplate, token)),
                drawn => TemplateSubmissions.FileLateThumbnailAsync(publisher, version.Id, submissionId, drawn, CancellationToken.None));
        }

        /// <summary>
        /// Awaits the document task with ConfigureAwait(false) and returns its bytes from a new
        /// task.
        /// </summary>
        private static async Task<byte[]> Drawable(Task<byte[]> document) => await document.ConfigureAwait(false);

        private static readonly string[] PlaceImporters = ["fields", "placeholders"];

        /// <summary>
        /// Copies CreateJson.Options and adds indentation, leaving the shared options unchanged.
        /// </summary>
        private static readonly JsonSerializerOptions Form = new(CreateJson.Options) { WriteIndented = true };

        // Word's tracked-change elements: w:ins/w:del and the same revisions over
        // moved text, table cells and formatting.
        private static readonly HashSet<string> Revisions = ["ins", "del", "moveFrom", "moveTo",
            "cellIns", "cellDel", "cellMerge", "numberingChange", "rPrChange", "pPrChange",
            "sectPrChange", "tblPrChange", "tblPrExChange", "tblGridChange", "trPrChange",
            "tcPrChange", "customXmlInsRangeStart", "customXmlDelRangeStart",
            "customXmlMoveFromRangeStart", "customXmlMoveToRangeStart"];

        /// <summary>
        /// Both caches are static and use ordinal keys, so every TemplateOwnerTools instance in the
        /// process shares their entries, each stored with a DateTime stamp.
        /// </summary>
        private static readonly ConcurrentDictionary<string, (DateTime Stamp, DraftPages Document)> DrawnPagesCache = new(StringComparer.Ordinal);
        private static readonly ConcurrentDictionary<string, (DateTime Stamp, DraftLayoutResult Layout)> LaidOutCache = new(StringComparer.Ordinal);

        private static readonly TimeSpan ReplayReadBudget = TimeSpan.FromSeconds(20);

        private static readonly TimeSpan GateKept = TimeSpan.FromMinutes(10);

        private static readonly TimeSpan MoveRetryDelay = TimeSpan.FromMilliseconds(250);

        /// <summary>
        /// The web defaults use camelCase property names and read names case-insensitively.
        /// </summary>
        private static readonly JsonSerializerOptions ListJson = new(JsonSerializerDefaults.Web);

        // Display labels of the field groups.
        private static readonly Dictionary<string, string> GroupLabels = new(StringComparer.Ordinal)
        {
            ["who"] = "Who",
            ["matter"] = "Questions",
            ["recipients"] = "Recipients",
            ["delivery"] = "Delivery",
            ["options"] = "Options",
            ["parties"] = "Parties",
            ["clauses"] = "Clauses",
        };

        // Which path Word has open for each template — in memory only.
        private static readonly ConcurrentDictionary<string, string> OpenInWord = new(StringComparer.OrdinalIgnoreCase);

        // The last edit a page arrived with, per template — in memory only.
        private static readonly ConcurrentDictionary<string, PageEdit> LastPageEdit = new(StringComparer.OrdinalIgnoreCase);

        // A sample document number, matter and author to fill in when there is nothing real.
        internal static readonly DocIdParts SampleDocId = new DocIdParts("424", 3, "DEV!424.3", "DEV");
        /// <summary>
        /// A single static instance shared by every caller, filled with fixed sample values and the
        /// id "sample".
        /// </summary>
        private static readonly MatterRecord SampleMatter = new()
        {
            Id = "sample",
            Number = "001",
            Description = "Smith v Jones",
            ClientName = "Smith Pty Ltd",
            ClientNumber = "1234",
        };
        private static readonly PersonRecord SampleAuthor = new()
        {
            Id = "sample",
            Name = "Jo Citizen",
            Initials = "JC",
        };

        // A clause bank row that was not drafted.
        private static ClauseBankDrafted ClauseBankFailure(ClauseBankRow row, string code, string message) =>
            new()
            {
                Key = row.Key,
                Id = row.Id,
                Drafted = false,
                Code = code,
                Error = message,
            };

        // The lines trimmed, with nothing empty and nothing twice.
        internal static List<string> NormalizeLines(IEnumerable<string> lines) =>
            [.. (lines ?? [])
                .Select(line => line.Trim())
                .Where(line => line.Length > 0)
                .Distinct(StringComparer.Ordinal)];

        // The template id with its current version.
        private string TemplateVersionKey(string id) => $"{id}:{_templates.Find(id)?.Version}";

        /// <summary>
        /// The record's key is used as the template id when looking up the current template for the
        /// view.
        /// </summary>
        private MigrationRecordView DescribeMigration(KeyValuePair<string, MigrationRecord> record) =>
            MigrationProgress.View(record.Key, record.Value, _templates.Find(record.Key));

        // A source the migration could not use, and why.
        private static MigrationProof MigrationUnavailable(string why, string source) =>
            new() { Source = source, Unavailable = why };

        /// <summary>
        /// Mirrors ClauseBankFailure for migration rows, carrying the row's source and id with
        /// Drafted set to false.
        /// </summary>
        private static MigrationDrafted MigrationFailure(string code, string message, MigrationImportRow row) =>
            new()
            {
                Source = row.Source,
                Id = row.Id,
                Drafted = false,
                Code = code,
                Error = message,
            };

        /// <summary>
        /// As a positional record it compares by value, but its byte array and lists compare by
        /// reference.
        /// </summary>
        private sealed record BankClause(byte[] Docx, Template Form, IReadOnlyList<string> Changes, IReadOnlyList<string> Problems, string Text);

        private sealed partial record Bank(IClauseBankImporter Reader, IReadOnlyList<ClauseBankEntry> Entries, IReadOnlyList<int> HeadingLevels,
            IReadOnlyList<string> Notes);
    }
}
