/*
 * Handles changes to a template's Word draft made from its drawn page, with a one-step undo, along
 * with side previews and a firm's handling of clause proposals from its library. EditFromPage and
 * UndoPageEdit share the OpenInWord and LastPageEdit maps, both keyed by the draft's path, and an
 * undo is accepted only while the draft still matches what the last page edit left on disk. The
 * two previews pick a template through FirstThatLaysOutAsync and lay out a generated document
 * without touching any draft. PendingAsync sits in front of every proposal action, so only a
 * proposal that is still pending can be compared, drafted or declined.
 */
using System.Text.Json;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Lornetec.HttpListener.Create.Configuration;
using Lornetec.HttpListener.Create.Extensibility;

namespace Lornetec.HttpListener.Create.Services;

public sealed partial class TemplateOwnerTools
{
    /// <summary>
    /// Runs a page edit against an in-memory copy of the draft, then hands the edited bytes to
    /// Prepare. The caller's source must match the draft as it is now, so an edit worked out on an
    /// older drawing of the page is refused rather than applied to different paragraphs.
    /// </summary>
    PrepareResult EditFromPage(
        string id,
        string source,
        Action<List<Paragraph>> edit,
        IReadOnlyList<NewQuestion>? newQuestions,
        bool force)
    {
        RequireTemplateId(id);
        // A Word session that is still open blocks the edit unless force is set, because saving
        // from Word would overwrite it. A session that has ended only loses its stale entry.
        if (OpenInWord.TryGetValue(DraftPath(id, DraftWordTemplate), out var openAt))
        {
            if (StillOpen(openAt))
            {
                if (!force)
                {
                    throw Refused(
                        OwnerToolsRefusedException.Kinds.Conflict,
                        "openInWord",
                        "This template is open in Word. Sending that copy back replaces the whole file, this change with it. Close it in Word without sending, or make the change here anyway.");
                }
            }
            else
            {
                OpenInWord.TryRemove(DraftPath(id, DraftWordTemplate), out _);
            }
        }

        // A template with no draft yet gets one before its bytes are read, so the edit always
        // starts from a draft file.
        if (!File.Exists(DraftPath(id, DraftWordTemplate)))
        {
            StartDraft(id);
        }

        var before = File.ReadAllBytes(DraftPath(id, DraftWordTemplate));
        // The source stands for the exact file the page was drawn from. Any difference, including
        // a change made in Word, sends the caller back to pick again.
        if (DraftLayout.SourceOf(before) != source)
        {
            throw Refused(
                OwnerToolsRefusedException.Kinds.Conflict,
                "pageChanged",
                "The Word file changed since this page was drawn, and it's drawn again now. Pick the words again.");
        }

        using var buffer = new MemoryStream();
        buffer.Write(before);
        try
        {
            // The package is disposed at the end of this block, which writes the saved parts into
            // buffer. That is why ToArray is only called after the block.
            using (var document = WordprocessingDocument.Open(buffer, true, WordFile.Settings))
            {
                // The edit gets every paragraph TemplateSlots finds, and these can sit in headers
                // and footers as well as the body. Each part's root is saved below so that changes
                // in any of them reach the package.
                edit(TemplateSlots.Paragraphs(document).ToList());
                document.MainDocumentPart!.Document!.Save();
                foreach (var header in document.MainDocumentPart.HeaderParts)
                {
                    header.Header?.Save();
                }
                foreach (var footer in document.MainDocumentPart.FooterParts)
                {
                    footer.Footer?.Save();
                }
            }
        }
        catch (Exception ex) when (ex is IOException || WordFile.Unreadable(ex))
        {
            // An I/O failure or a file that the Word library cannot read becomes the same refusal
            // for the caller, and the draft is left as it was.
            throw Unreadable();
        }

        // The draft changes only once the edited file opens and saves: an edit that won't go
        // back into the file leaves the draft as it was, the words and the file agreeing.
        var result = Prepare(id, buffer.ToArray(), FileNameOf(before), null, null, null, newQuestions: newQuestions);
        // After is read back from the file Prepare wrote, not from buffer, so the undo check
        // compares against what is actually on disk. The new question ids are kept so an undo can
        // drop the ones the restored file no longer places.
        LastPageEdit[DraftPath(id, DraftWordTemplate)] = new(
            before,
            DraftLayout.SourceOf(File.ReadAllBytes(DraftPath(id, DraftWordTemplate))),
            (newQuestions is null ? Array.Empty<string>() : newQuestions.Select(static question => question.Id)).ToList());
        return result;
    }

    /// <summary>
    /// Restores the bytes from before the last page edit, but only while the draft still has
    /// exactly the source that edit left. Any later change, from the page or from Word, makes the
    /// undo refuse.
    /// </summary>
    public PrepareResult UndoPageEdit(string id)
    {
        RequireTemplateId(id);
        var path = DraftPath(id, DraftWordTemplate);
        if (!LastPageEdit.TryGetValue(path, out var edit) ||
            !File.Exists(path) ||
            DraftLayout.SourceOf(File.ReadAllBytes(path)) != edit.After)
        {
            throw Refused(
                OwnerToolsRefusedException.Kinds.Conflict,
                "nothingToUndo",
                "The Word file has changed since, so that change can't be undone here. Change it on the page or in Word.");
        }

        // The entry is removed before the restore, so a second undo of the same edit is refused.
        LastPageEdit.TryRemove(path, out _);
        var result = Prepare(id, edit.Before, FileNameOf(edit.Before), null, null, null);
        // A field counts as placed when some slot in the restored form points at it. Questions
        // that the edit added and that no slot uses any more are left out of the form below.
        var placed = result.Form.Slots.Values
            .Select(static slot => slot.Field)
            .ToHashSet(StringComparer.Ordinal);
        var unplaced = edit.NewQuestions
            .Where(question => !placed.Contains(question))
            .ToHashSet(StringComparer.Ordinal);
        if (unplaced.Count == 0)
        {
            return result;
        }

        // Only fields whose id is in unplaced are filtered out. Every other field, including
        // questions that existed before the edit, is kept.
        var form = result.Form with
        {
            Fields = [.. result.Form.Fields
                .Where(field => !unplaced.Contains(field.Id))],
        };
        var saved = SaveDraft(id, form);
        return result with { Form = saved.Form };
    }

    /// <summary>
    /// A file recognised as a Word template keeps a .dotx name, and anything else gets the draft's
    /// usual file name.
    /// </summary>
    static string FileNameOf(byte[] bytes) =>
        IsWordTemplateFile(bytes) ? "template.dotx" : DraftWordTemplate;

    /// <summary>
    /// An index comes from the page as it was drawn. If it falls outside the current paragraphs,
    /// that drawing is stale and the caller is sent to pick again.
    /// </summary>
    static Paragraph ParagraphAt(List<Paragraph> paragraphs, int index)
    {
        if (index < 0 || index >= paragraphs.Count)
        {
            throw Refused(
                OwnerToolsRefusedException.Kinds.Conflict,
                "pageChanged",
                "The Word file changed since this page was drawn. Pick the words again.");
        }
        return paragraphs[index];
    }

    /// <summary>
    /// Scans every part that holds one of the given paragraphs for content-control ids and returns
    /// the highest one plus one. For example, ids 3 and 17 give 18, and a missing Val counts as 0.
    /// With no ids at all the result is 1.
    /// </summary>
    static int NextSdtId(List<Paragraph> paragraphs) =>
        paragraphs
            .Select(static paragraph => paragraph.Ancestors<OpenXmlPartRootElement>().First())
            .Distinct()
            .SelectMany(static story => story.Descendants<SdtId>())
            .Select(static sdt => sdt.Val?.Value ?? 0)
            .DefaultIfEmpty(0)
            .Max() + 1;


    static OwnerToolsRefusedException Refused(
        OwnerToolsRefusedException.Kinds kind, string code, string message) =>
        new(kind, code, message);

    /// <summary>
    /// A house style's page: the firm's own paper, every placeholder and guidance paragraph
    /// turned up, the same typing it will answer -- so turning the marks up changes no
    /// template and no draft.
    /// </summary>
    public Task<PagePreview> HouseStylePreviewAsync(
        string? culture,
        IReadOnlyList<PlaceholderMarks>? placeholders,
        IReadOnlyList<string>? guidanceStyles,
        string? templateId,
        CancellationToken cancellationToken)
    {
        // A caller who sends no marks gets the packaged declarations.
        var aids = new DraftingAids
        {
            Placeholders = placeholders is { Count: > 0 } ? placeholders : DraftingAids.Default.Placeholders,
            GuidanceStyles = guidanceStyles is { Count: > 0 } ? guidanceStyles : DraftingAids.Default.GuidanceStyles,
        };
        // The templates offered are those PreviewTemplates returns, and templateId steers which
        // one FirstThatLaysOutAsync tries first.
        return FirstThatLaysOutAsync(PreviewTemplates(), templateId, async shown =>
        {
            var bytes = await File.ReadAllBytesAsync(shown.WordTemplatePath!, cancellationToken).ConfigureAwait(false);
            var date = _clock.GetLocalNow();
            // The key covers the file's source, the culture, the string forms of both kinds of
            // marks and the day. The specimen is built with today's date, so a new day builds a
            // fresh preview.
            var key = $"house-style:{DraftLayout.SourceOf(bytes)}:{culture}:{string.Join('|', aids.Placeholders)}:{string.Join('|', aids.GuidanceStyles)}:{date:yyyy-MM-dd}";
            // A cached preview is reused only while DraftLayout still reports its layout as
            // painting. Otherwise it is built and laid out again, and replaces the old entry.
            if (LaidOutCache.TryGetValue(key, out var seen) && DraftLayout.Painting(seen.Item2.LayoutId))
            {
                return seen.Item2;
            }

            var built = HouseStyleSpecimen.Build(bytes, FirmCulture.Named(culture), aids, date);
            var drawn = await DraftLayout.OfAsync(
                built.Docx, cancellationToken, false, built.Questions, null).ConfigureAwait(false);
            Keep(LaidOutCache, key, drawn);
            return drawn;
        }, cancellationToken);
    }

    /// <summary>
    /// One clause, put where one of <em>your</em> templates already takes it. Nothing here
    /// moves a draft.
    /// </summary>
    public Task<PagePreview> ClauseInTemplateAsync(
        string clauseId, string? hostId, CancellationToken cancellationToken)
    {
        // Only templates that OfferedIn accepts for this clause are candidates, and hostId picks
        // the one to try first.
        RequireTemplateId(clauseId);
        var shown = PreviewTemplates()
            .Where(template => OfferedIn(template, clauseId) is not null)
            .ToList();

        // The choice gate: where the chosen template has a region that names the clause,
        // the clause is the answer there.
        return FirstThatLaysOutAsync(shown, hostId, async shown =>
        {
            var edges = TemplateGateEdges.Typical(shown, _templates);
            // When OfferedIn names a region's clause list, that key in the typical edges is set to
            // a one-item JSON array holding the clause id. An empty result leaves the typical
            // edges as they are.
            if (OfferedIn(shown, clauseId) is { Length: > 0 } accepts)
            {
                edges[accepts] = JsonSerializer.Serialize(new[] { clauseId });
            }
            var outcome = DocumentGenerator.Generate(
                shown, edges, "clause-preview", _clock.GetLocalNow(), null, null,
                new LogicSources(_templates, null, null, null, null), null, null, "all", null);
            return await DraftLayout.OfAsync(outcome.Docx, cancellationToken, false, null, null).ConfigureAwait(false);
        }, cancellationToken);
    }

    /// <summary>
    /// Whether a template has a region the gate could open for this clause.
    /// </summary>
    static string? OfferedIn(Template template, string clauseId)
    {
        // Returns an empty string when any region has no clause list, because such a region does
        // not restrict which clause it takes. Otherwise it returns the first list whose
        // pipe-separated, trimmed entries contain clauseId exactly: with "indemnity | cap", asking
        // for "cap" returns that whole string. A template with no regions gets null.
        if (template.Regions.Values.Any(static region => region.Clauses is null))
        {
            return string.Empty;
        }

        return template.Regions.Values
            .Select(static region => region.Clauses)
            .OfType<string>()
            .FirstOrDefault(clauses =>
                clauses
                    .Split('|', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
                    .Contains(clauseId, StringComparer.Ordinal));
    }

    /// <summary>
    /// The templates a preview may draw on: every one that is not a clause and whose Word
    /// file is here, by name.
    /// </summary>
    List<Template> PreviewTemplates() =>
        _templates.Ids
            .Select(id => _templates.Find(id))
            .OfType<Template>()
            .Where(static template => !template.IsClause && template.WordTemplatePath is not null)
            .Where(static template => File.Exists(template.WordTemplatePath))
            .OrderBy(static template => template.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

    // ----- Proposals: a writer's change to a clause a firm already holds, for that firm to
    // read together with the same sentences as published. --------------------------------

    /// <summary>
    /// What a proposal changes against the current version of its clause. Null where there
    /// is no such clause or the change cannot be worked out.
    /// </summary>
    SubmissionWording? ProposalWording(ProposalRecord proposal)
    {
        // A proposal with no VersionOf, or whose latest version is not a clause, has nothing to
        // compare against.
        var clauseId = proposal.VersionOf;
        if (clauseId is not null &&
            LatestVersion(clauseId) is { } published &&
            published.IsClause)
        {
            return ProposalWording(proposal, published);
        }

        return null;
    }

    /// <summary>
    /// What a proposal changes against <b>one</b> version.
    /// </summary>
    public async Task<SubmissionWording?> ProposalWordingAsync(string id, int version, CancellationToken cancellationToken)
    {
        // PendingAsync throws for an unknown or already decided proposal, so only a pending
        // proposal can be compared with a chosen version.
        var (_, proposal, _) = await PendingAsync(id, cancellationToken).ConfigureAwait(false);
        var clauseId = proposal.Record.VersionOf;
        return clauseId is null ? null : ProposalWording(proposal.Record, Version(clauseId, version));
    }

    static SubmissionWording? ProposalWording(ProposalRecord proposal, Template published)
    {
        // A published clause whose Word file is gone yields no wording rather than an error.
        if (!File.Exists(published.WordTemplatePath))
        {
            return null;
        }

        try
        {
            // The published clause's standard text is compared with the proposal's plain text. A
            // comparison that cannot be made, or a file that cannot be read, gives null.
            var comparison = ClauseRedline.Compare(
                ClauseText.Standard(published),
                proposal.Text);
            return new()
            {
                Changes = comparison.Changes,
                Summary = comparison.Summary,
                Segments = comparison.Segments,
            };
        }
        catch (Exception ex) when (ex is ComparisonUnavailableException or IOException ||
            WordFile.Unreadable(ex))
        {
            return null;
        }
    }

    /// <summary>
    /// Decide 'use as draft': the proposal becomes a draft clause -- the next version of the
    /// clause it changes, or a new one under a proposed id -- and the proposal is recorded
    /// as drafted against it. It is a draft, not a publish.
    /// </summary>
    public async Task<ProposalDrafted> DraftProposalAsync(string id, CancellationToken cancellationToken)
    {
        // The draft is made first and the decision recorded after. If another decider wins in
        // between, the draft made here is removed again.
        var me = Decider();
        var (publisher, proposal, docx) = await PendingAsync(id, cancellationToken).ConfigureAwait(false);
        var entry = new ClauseBankEntry
        {
            Name = proposal.Record.Name,
            Docx = docx,
            StartsWithHeading = StartsWithHeading(proposal.Record.Text),
        };
        // A change to a clause they hold goes in as that clause's next version, reviewed
        // whole like any version; a proposal for a clause nobody holds becomes one of theirs.
        string draft;
        string? problem;
        if (proposal.Record.VersionOf is string clauseId &&
            LatestVersion(clauseId) is { } published &&
            published.IsClause)
        {
            // This refusal means that, on this branch, no earlier draft of the clause exists, so a
            // rollback can delete the whole draft folder without losing someone's earlier work.
            if (DraftIds().Contains(clauseId))
            {
                throw new OwnerToolsRefusedException(
                    OwnerToolsRefusedException.Kinds.Conflict,
                    "draftExists",
                    "You have a draft of that clause already: publish or delete it, then make this one a draft.");
            }

            byte[] shaped;
            try
            {
                // The proposal's file is shaped as a clause-bank entry before it becomes a draft,
                // with the heading flag from StartsWithHeading.
                shaped = ClauseBankShaping.Shape(docx, entry.StartsWithHeading).Docx;
            }
            catch (Exception shapeException) when (shapeException is IOException ||
                WordFile.Unreadable(shapeException))
            {
                throw Unreadable();
            }

            // The shaped file goes in as the clause's new draft. Saving the form it produced
            // returns any problem, which is passed back with the result instead of stopping the
            // draft.
            Prepare(clauseId, Convert.ToBase64String(shaped), "proposal.docx", "contentControls", "clause", null);
            draft = clauseId;
            problem = SaveDraft(clauseId, ReadDraftForm(clauseId)).Problem;
        }
        else
        {
            // A proposal for a clause the firm does not hold becomes a new clause, with an id
            // proposed from its name that avoids every id already taken.
            var made = Drafted(entry, new ClauseBankRow
            {
                Key = 0,
                Id = ProposeId(proposal.Record.Name, TakenIds()),
                Name = proposal.Record.Name,
            }, "proposal.docx");
            if (!made.Drafted)
            {
                throw new OwnerToolsRefusedException(
                    OwnerToolsRefusedException.Kinds.Unprocessable,
                    made.Code ?? "proposalNotDrafted",
                    made.Error ?? "It could not be made a draft.");
            }

            draft = made.Id!;
            problem = made.Problem;
        }

        var decision = new ProposalDecision
        {
            Outcome = "drafted",
            Decided = new(_clock.GetUtcNow(), me.Name, me.Id),
            Draft = draft,
        };
        // DecideAsync returning false means the proposal was decided elsewhere after PendingAsync
        // read it.
        if (!await LibraryProposals.DecideAsync(publisher, id, decision, cancellationToken).ConfigureAwait(false))
        {
            // The rollback deletes the draft folder, reports the draft as gone and withdraws any
            // sharing before telling the caller someone else decided.
            Directory.Delete(DraftFolder(draft), true);
            DraftChanged(draft, false);
            UnshareDraft(draft);
            throw DecidedAlready();
        }

        return new() { Draft = draft, Problem = problem };
    }

    /// <summary>
    /// Decide 'decline'. No text in and no file back.
    /// </summary>
    public async Task DeclineProposalAsync(string id, CancellationToken cancellationToken)
    {
        var me = Decider();
        var (publisher, _, _) = await PendingAsync(id, cancellationToken).ConfigureAwait(false);
        var decision = new ProposalDecision
        {
            Outcome = "declined",
            Decided = new(_clock.GetUtcNow(), me.Name, me.Id),
        };
        if (!await LibraryProposals.DecideAsync(publisher, id, decision, cancellationToken).ConfigureAwait(false))
        {
            throw DecidedAlready();
        }
    }

    /// <summary>
    /// Returns the library publisher, the pending proposal and its Word file bytes. The tree is
    /// disposed when this method returns, so everything callers need is read out of it here.
    /// </summary>
    async Task<(ILibraryPublisher Publisher, Proposal Proposal, byte[] Docx)> PendingAsync(
        string id, CancellationToken cancellationToken)
    {
        var publisher = Publisher("This computer has no template library set.");
        using var tree = await publisher.TreeAsync(cancellationToken).ConfigureAwait(false) ??
            throw new OwnerToolsRefusedException(
                OwnerToolsRefusedException.Kinds.NotFound,
                "proposalNotFound",
                "The library has no such proposal.");
        // A missing tree and a missing proposal give the same not-found refusal. A proposal that
        // is no longer pending is reported as decided already.
        var proposal = await LibraryProposals.ReadAsync(tree, id, cancellationToken).ConfigureAwait(false) ??
            throw new OwnerToolsRefusedException(
                OwnerToolsRefusedException.Kinds.NotFound,
                "proposalNotFound",
                "The library has no such proposal.");
        if (!proposal.IsPending)
        {
            throw DecidedAlready();
        }

        var docx = await LibraryProposals.WordFileAsync(tree, id, cancellationToken).ConfigureAwait(false) ??
            throw new OwnerToolsRefusedException(
                OwnerToolsRefusedException.Kinds.NotFound,
                "proposalNotFound",
                "The proposal's Word file is gone from the library.");
        return (publisher, proposal, docx);
    }

    /// <summary>
    /// With no library identity, the decision is recorded under the operating-system user name,
    /// with no id.
    /// </summary>
    LibraryPerson Decider() => Me() ?? new LibraryPerson(Environment.UserName, null);

    static OwnerToolsRefusedException DecidedAlready() => new(
        OwnerToolsRefusedException.Kinds.Conflict,
        "proposalDecided",
        "Someone has dealt with this one already.");

    /// <summary>
    /// Treats the text's first line as a heading when it is non-empty, has at most twelve words and
    /// ends without '.', ';', ':' or ','. For example, "Limitation of Liability" counts as a
    /// heading, while "The supplier shall pay." does not. Trim also strips a trailing '\r'.
    /// </summary>
    static bool StartsWithHeading(string text)
    {
        var first = text.Split('\n', 2)[0].Trim();
        return first.Length > 0 &&
            first.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length <= 12 &&
            !first.EndsWith('.') && !first.EndsWith(';') &&
            !first.EndsWith(':') && !first.EndsWith(',');
    }

    // ----- Seeds: the clauses this library arrived with, for updating or adding. -----
    /// <summary>
    /// The library's seeds that have a state to offer, each with that state and, for an
    /// update, the version the library holds.
    /// </summary>
    public SeedListing SeedListing()
    {
        // Seeds for which StateOf gives null are left out. For an "update" or "changed" state,
        // TakenVersion is the seed version recorded on the template the library already holds
        // under that id.
        var drafts = DraftIds();
        return new()
        {
            Pack = Seeds.Name,
            Seeds = Seeds.Seeds.Select(seed => new { seed, state = StateOf(seed, drafts) })
                .Where(entry => entry.state is not null)
                .Select(entry => new SeedOffer
                {
                    Id = entry.seed.Id,
                    Name = entry.seed.Name,
                    Kind = entry.seed.Kind,
                    Summary = entry.seed.Summary,
                    Version = entry.seed.Version,
                    Basis = entry.seed.Basis,
                    Notes = entry.seed.Notes,
                    SignOff = entry.seed.SignOff,
                    TakenVersion = entry.state
                        == "update" || entry.state == "changed"
                            ? _templates.Find(entry.seed.Id)?.Seed?.Version
                            : null,
                    State = entry.state,
                })
                .ToList(),
        };
    }
}
