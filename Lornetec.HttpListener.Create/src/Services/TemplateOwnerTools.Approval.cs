using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Wordprocessing;
using Lornetec.HttpListener.Create.Configuration;
using Lornetec.HttpListener.Create.Models;

namespace Lornetec.HttpListener.Create.Services;

/// <summary>
/// Members of the owner tools that callers use and no piece holds as source: ApproveAsync, Part,
/// UnwrapRegion, ToLibraryProposal and the listing entry (Listed) are rebuilt from the closure
/// classes in TemplateOwnerTools.OlderClosures.cs/.OlderListingClosures.cs; the rest are written from their callers.
/// </summary>
public sealed partial class TemplateOwnerTools
{
    /// <summary>
    /// Approves a waiting submission: its version goes into the library, or the current one is
    /// retired, and the approval is recorded with the approver's name.
    /// </summary>
    public async Task<SubmissionResult> ApproveAsync(string templateId, string submissionId, CancellationToken cancellationToken)
    {
        var publisher = FourEyesPublisher();
        var me = Approver();
        using var tree = await TreeAsync(publisher, cancellationToken).ConfigureAwait(false);
        var submission = await PendingAsync(tree, templateId, submissionId, cancellationToken).ConfigureAwait(false);
        // Four eyes: the submitter is never the approver.
        if (FourEyes.Same(submission.Record.Submitted.Person, me))
            throw new OwnerToolsRefusedException(OwnerToolsRefusedException.Kinds.Conflict, "ownSubmission",
                "This is your own submission: another approver has to approve it.");

        var now = await LibraryAsks(() => TemplateSubmissions.CurrentAsync(tree, templateId, cancellationToken)).ConfigureAwait(false);
        // What the submission was based on must still be what is current.
        if (!TemplateSubmissions.SameCurrent(submission.Record.BasedOn, now))
            throw new OwnerToolsRefusedException(OwnerToolsRefusedException.Kinds.Conflict, "submissionStale",
                "The library has changed since this was submitted: reject it, so it can be submitted again on what is current.");

        if (submission.Record.Action == "publish")
        {
            var (form, wordTemplate) = await LibraryAsks(() => TemplateSubmissions.FilesAsync(tree, submission, cancellationToken)).ConfigureAwait(false)
                ?? throw new OwnerToolsRefusedException(OwnerToolsRefusedException.Kinds.NotFound, "submissionNotFound",
                    "The library no longer has the files of this submission. Read the library again.");
            var thumbnail = await LibraryAsks(() => TemplateSubmissions.ThumbnailAsync(tree, submission, cancellationToken)).ConfigureAwait(false);
            var approved = form with
            {
                Published = new TemplatePublished
                {
                    At = form.Published?.At ?? _clock.GetLocalNow(),
                    By = form.Published?.By,
                    Notes = form.Published?.Notes,
                    Gate = form.Published?.Gate,
                    ApprovedBy = me.Name,
                    ApprovedAt = _clock.GetLocalNow(),
                },
            };
            await LibraryAsks(async () =>
            {
                await TemplatePublishing.PublishAsync(publisher, approved, wordTemplate, cancellationToken, thumbnail).ConfigureAwait(false);
                return true;
            }).ConfigureAwait(false);
        }
        else
        {
            // The version that is current now is retired, with the record's SupersededBy.
            var current = now ?? throw new OwnerToolsRefusedException(OwnerToolsRefusedException.Kinds.Conflict, "templateNotFound",
                "'" + submission.Record.Name + "' is not in use in the library, so there is nothing to retire.");
            await LibraryAsks(async () =>
            {
                await TemplatePublishing.RetireAsync(publisher, templateId, current.Version, cancellationToken, submission.Record.SupersededBy).ConfigureAwait(false);
                return true;
            }).ConfigureAwait(false);
        }

        await DecideAsync(publisher, submission, Decision("approved", me, null), cancellationToken).ConfigureAwait(false);
        Logged("approved", submission.Record.Kind, templateId,
            submission.Record.Version ?? submission.Record.BasedOn?.Version, submission.Record.Action);
        _templates.Refresh();
        return new SubmissionResult
        {
            Id = submissionId,
            TemplateId = templateId,
            Action = submission.Record.Action,
            Kind = submission.Record.Kind,
            Version = submission.Record.Version,
        };
    }

    /// <summary>
    /// Wraps the paragraphs from <paramref name="first"/> to <paramref name="last"/> (either order),
    /// and anything between them, in one block content control named and tagged as the part.
    /// </summary>
    private static void Part(List<Paragraph> paragraphs, int first, int last, string name, string tag)
    {
        if (first > last)
            (first, last) = (last, first);

        var start = ParagraphAt(paragraphs, first);
        var end = ParagraphAt(paragraphs, last);
        if (start.Ancestors<Body>().FirstOrDefault() == null)
            throw Refused(OwnerToolsRefusedException.Kinds.Unprocessable, "partOutsideBody",
                "A part is in the body of the document, not a header or footer.");

        // Both paragraphs must share one parent, so the range is a single run of siblings.
        if (!ReferenceEquals(start.Parent, end.Parent) || start.Parent == null)
            throw Refused(OwnerToolsRefusedException.Kinds.Unprocessable, "partAcrossContainers",
                "A part is whole paragraphs side by side: pick paragraphs that aren't split between a table and the text round it, or between two parts.");

        var siblings = start.Parent.ChildElements.ToList();
        var from = siblings.IndexOf(start);
        var to = siblings.IndexOf(end);
        // Content control ids are unique across every story of the document.
        var nextId = paragraphs.Select(paragraph => paragraph.Ancestors<OpenXmlPartRootElement>().FirstOrDefault())
            .OfType<OpenXmlPartRootElement>().Distinct()
            .SelectMany(story => story.Descendants<SdtId>())
            .Select(id => id.Val?.Value ?? 0).DefaultIfEmpty(0).Max() + 1;

        var content = new SdtContentBlock();
        start.InsertBeforeSelf(new SdtBlock(new SdtProperties(new SdtAlias { Val = name.Trim() },
            new Tag { Val = tag }, new SdtId { Val = nextId }), content));
        foreach (var element in siblings.GetRange(from, to - from + 1))
        {
            element.Remove();
            content.Append(element);
        }
    }

    /// <summary>Takes a part's content control away, keeping its words where the part stood.</summary>
    private static void UnwrapRegion(List<Paragraph> paragraphs, string id, string regionId)
    {
        var tag = RegionTag.Of(id, regionId);
        var sdt = paragraphs.Select(paragraph => paragraph.Ancestors<OpenXmlPartRootElement>().First()).Distinct()
                      .SelectMany(story => story.Descendants<SdtElement>())
                      .FirstOrDefault(candidate => DocumentAssembly.TagOf(candidate) == tag)
                  ?? throw Refused(OwnerToolsRefusedException.Kinds.NotFound, "regionNotFound",
                      "That part isn't in the Word file any more.");

        var content = sdt.Elements().FirstOrDefault(element =>
                          element is SdtContentBlock or SdtContentRun or SdtContentCell or SdtContentRow)
                      ?? throw Refused(OwnerToolsRefusedException.Kinds.Unprocessable, "partEmpty",
                          "That part holds nothing to keep.");
        foreach (var child in content.ChildElements.ToList())
        {
            child.Remove();
            sdt.InsertBeforeSelf(child);
        }

        sdt.Remove();
    }

    /// <summary>A clause a lawyer sent, as the owner's list shows it, with the library clause it is most like.</summary>
    private LibraryProposal ToLibraryProposal(Proposal proposal, List<ClauseSimilarity.Candidate> library, Func<string, string> named)
    {
        var record = proposal.Record;
        // Like is set only when a library clause is at least 0.7 alike; the likeness shows to two places.
        var close = ClauseSimilarity.Closest(ClauseSimilarity.Shingles(record.Text), library, 0.7);
        return new LibraryProposal
        {
            Id = proposal.Id,
            Kind = record.Kind,
            Name = record.Name,
            By = named(record.Proposed.By) ?? record.Proposed.By,
            At = record.Proposed.At,
            Document = record.Document,
            Preview = record.Text.Length > PreviewLength ? record.Text[..PreviewLength].TrimEnd() + "…" : record.Text,
            VersionOf = record.VersionOf,
            Like = close is var (candidate, similarity)
                ? new ProposedDuplicate { Id = candidate.Id, Name = candidate.Name, Similarity = Math.Round(similarity, 2) }
                : null,
            Wording = ProposalWording(record),
        };
    }

    /// <summary>
    /// One template of the listing. The draft wins over the latest version for what is shown;
    /// only the latest version gives terms and clause questions. The name falls back to the
    /// submission's, then to the id.
    /// </summary>
    private LibraryListingTemplate Listed(string id, Template? latest, Template? draft, LibrarySubmission? submission,
        IReadOnlySet<string> drafts, Func<string, string> named)
    {
        var chosen = draft ?? latest;
        return new LibraryListingTemplate
        {
            Id = id,
            Name = draft?.Name ?? latest?.Name ?? submission?.Name ?? id,
            Current = _templates.Find(id)?.Version,
            Versions = [.. _templates.Versions(id).Select(version => _templates.Find(id, version)).OfType<Template>()
                .Select(version => new LibraryListingVersion
                {
                    Version = version.Version,
                    Name = version.Name,
                    Fields = version.Fields.Count,
                    Slots = version.Slots.Count,
                    MustUpdate = version.MustUpdate != null,
                    Published = Shown(version.Published, named),
                })],
            SupersededBy = _templates.SupersededBy(id),
            Offered = _templates.Find(id) != null,
            Draft = drafts.Contains(id),
            Kind = chosen?.Kind ?? submission?.Kind ?? "unknown",
            Category = chosen?.Category ?? "neutral",
            Tags = chosen?.Tags ?? [],
            PositionOf = chosen?.PositionOf,
            Position = chosen?.Position,
            CompanionOnly = chosen?.CompanionOnly == true ? true : null,
            Terms = latest?.Terms,
            Questions = latest is { IsClause: true, Fields.Count: > 0 }
                ? [.. latest.Fields.Select(field => new LibraryClauseQuestion { Id = field.Id, Label = field.Label, Type = field.Type, Options = field.Options })]
                : [],
        };
    }

    /// <summary>A file of the migration workspace, with the progress recorded for it.</summary>
    private MigrationSource ToMigrationSource(MigrationWorkspace workspace, MigrationWorkspace.Entry entry) => new()
    {
        Id = entry.Id,
        Key = entry.Key,
        Name = entry.Name,
        Folder = entry.Folder,
        Kind = entry.Kind,
        Record = RecordOf(workspace, entry.Key) is { } recorded
            ? MigrationProgress.View(recorded.Item1, recorded.Item2, _templates.Find(recorded.Item1))
            : null,
    };

    /// <summary>
    /// Gives the library the identity its work is filed under, named for its owner: the one it
    /// has, or a new one written into it.
    /// </summary>
    public async Task<IdentitySetUp> SetUpIdentityAsync(string name, CancellationToken cancellationToken)
    {
        if (_templates.Identity is { } known)
            return new IdentitySetUp { Identity = known, Created = false };

        var publisher = Publisher("This computer has no template library to set up. Set one in the Lornetec Create settings.");
        var identity = new LibraryIdentity { LibraryId = Guid.NewGuid(), Name = string.IsNullOrWhiteSpace(name) ? null : name.Trim() };
        await LibraryAsks(async () =>
        {
            await publisher.WriteAsync(LibraryIdentity.File, Encoding.UTF8.GetBytes(identity.ToJson()), cancellationToken).ConfigureAwait(false);
            return true;
        }).ConfigureAwait(false);
        _templates.Refresh();
        return new IdentitySetUp { Identity = identity, Created = true };
    }

    /// <summary>Deletes the draft on this computer: its folder, its first page and previews, and its share.</summary>
    public void DeleteDraft(string id)
    {
        RequireTemplateId(id);
        if (Directory.Exists(DraftFolder(id)))
            Directory.Delete(DraftFolder(id), recursive: true);
        PageOne.Forget(DraftFolder(id));
        ForgetPreviews(id);
        UnshareDraft(id);
    }

    /// <summary>
    /// Makes every place where <paramref name="wording"/> stands as whole words a place that asks
    /// one new question, labelled <paramref name="label"/>.
    /// </summary>
    public PrepareResult MakeQuestion(string id, string wording, string label)
    {
        if (string.IsNullOrWhiteSpace(wording))
            throw Refused(OwnerToolsRefusedException.Kinds.Invalid, "wordingTooShort", "Pick some words on the page.");

        var question = Question(id, null, label);
        var source = DraftLayout.SourceOf(File.ReadAllBytes(DraftPath(id, DraftWordTemplate)));
        return EditFromPage(id, source, edits =>
        {
            var marked = 0;
            foreach (var paragraph in edits.ToList())
            {
                // From the last match back, so marking one leaves the earlier offsets as they were.
                foreach (var at in WholeWordsAt(ParagraphRuns.TextOf(paragraph), wording).Reverse())
                {
                    TemplateAuthoring.Mark(edits, paragraph, at, wording, question.FieldId);
                    marked++;
                }
            }

            if (marked == 0)
                throw Refused(OwnerToolsRefusedException.Kinds.NotFound, "wordingNotFound", "Those words aren't in the Word file.");
        }, question.New ? [new NewQuestion(question.FieldId, question.Name, "text")] : null, false);
    }

    /// <summary>
    /// Asks one question the same way in every draft ticked: each draft's field takes the label,
    /// kind, binding and options decided, and its record keeps what the field was before.
    /// </summary>
    public async Task<MigrationSharedQuestions> DecideSharedAsync(MigrationWorkspace workspace, MigrationDecisionChange change, CancellationToken cancellationToken)
    {
        var publisher = Publisher("This computer has no template library to record progress in. Set one in the Lornetec Create settings.");
        var step = new MigrationStep(_clock.GetLocalNow(), Who());
        foreach (var (templateId, form, index, progress) in await DecidableAsync(workspace, change.Field, change.TemplateIds, cancellationToken).ConfigureAwait(false))
        {
            var earlier = progress.Decided.FirstOrDefault(found => found.Field == change.Field);
            var decision = new MigrationDecision
            {
                Field = change.Field,
                Label = change.Label,
                Type = change.Type,
                Binding = change.Binding,
                Options = change.Options ?? [],
                // A second decision keeps what the import found, so undoing it goes back there.
                Before = earlier?.Before ?? JsonSerializer.SerializeToElement(form.Fields[index], CreateJson.Options),
                Made = step,
            };
            await RecordDecidedAsync(workspace, publisher, templateId,
                progress with { Decided = [.. progress.Decided.Where(found => found.Field != change.Field), decision], Recorded = step },
                cancellationToken).ConfigureAwait(false);
            SaveDraft(templateId, form with { Fields = Replaced(form.Fields, index, Decided(form.Fields[index], decision)) });
        }

        return await SharedQuestionsAsync(workspace, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// What a seeded template was when it was added: its form, less what publishing and seeding
    /// stamp on it, and its Word file.
    /// </summary>
    private static class SeedFingerprint
    {
        internal static string Of(Template form, byte[] wordTemplate)
        {
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            hash.AppendData(JsonSerializer.SerializeToUtf8Bytes(form with { Version = 0, Published = null, MustUpdate = null, Seed = null }, Form));
            hash.AppendData(wordTemplate);
            return Convert.ToHexStringLower(hash.GetHashAndReset());
        }
    }
}
