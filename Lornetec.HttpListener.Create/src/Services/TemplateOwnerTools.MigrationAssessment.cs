/*
 * Assesses files in a migration workspace and proves a migrated draft against its old template.
 * Assess detects the format first. It then turns libraries, components, non-templates and
 * unreadable files into an "unsupported" assessment. Any other file is imported by its best-ranked
 * importer, gets content-control questions merged in, and is prepared as a Word template; the
 * places, regions, problems and findings from that step decide whether it is "ready" or needs
 * "review". ProveMigration caches a proof on the entry, and Prove builds it by writing a throwaway
 * template, generating a draft from sample answers, and comparing that draft with the old
 * template's text. Both paths share Ranked, WithControlQuestions and Detected.
 */
using System.Text.Json;
using DocumentFormat.OpenXml.Packaging;
using Lornetec.HttpListener.Create.Configuration;
using Lornetec.HttpListener.Create.Extensibility;
using Lornetec.HttpListener.Create.Sources;

namespace Lornetec.HttpListener.Create.Services;

public sealed partial class TemplateOwnerTools
{
    /// <summary>
    /// Every early return goes through BuildUnsupportedAssessment with Macros "none"; only a file
    /// that imports and prepares cleanly reaches the full assessment at the end.
    /// </summary>
    private MigrationAssessment Assess(
        MigrationWorkspace workspace,
        MigrationWorkspace.Entry entry,
        string source,
        string id)
    {
        // Detected runs before any rejection because unsupported assessments still report the
        // format and its pathway.
        var format = Detected(workspace, entry);

        if (entry.Kind is "library")
        {
            // The library entry is a catalogue other entries are read from, so it is never drafted
            // itself.
            return BuildUnsupportedAssessment("the firm's HotDocs library: read for its templates' names, descriptions, folders and component files", "none");
        }
        if (entry.Kind is "component")
        {
            // A component is reported either as stray, when ComponentOf is null, or as something
            // read along with its template.
            return BuildUnsupportedAssessment(
                entry.ComponentOf is null ? "a HotDocs component file with no template beside it" : "read with the template beside it",
                "none");
        }

        // For a file that is not a template, the reason given depends on the detected format.
        if (!MigrationWorkspace.IsTemplate(entry))
        {
            string why;
            switch (format.Id)
            {
                // The when clause covers both patterns: a zipped or hotDocsAuthor file whose Kind
                // is "opened" drops to the default pathway summary instead.
                case "zipped" or "hotDocsAuthor" when entry.Kind is not "opened":
                    why = "Nothing in it that Create reads: add the Word templates themselves.";
                    break;
                case "docassembleInterview":
                    why = "A docassemble interview with none of the templates it names beside it: add them with it.";
                    break;
                default:
                    // The pathway is asked with no import result, no preparation and no problems,
                    // which gives the summary for the format alone.
                    why = MigrationFormats.Pathway(format, null, null, []).Summary;
                    break;
            }
            return BuildUnsupportedAssessment(
                why,
                "none");
        }

        byte[] bytes;
        string selectedName;
        // The word97 handler comes first so that an old binary Word file gets its save-as advice;
        // any other IO or data failure is reported with just its message.
        try
        {
            (selectedName, bytes) = MigrationWorkspace.Template(entry);
        }
        catch (System.IO.InvalidDataException failure) when (entry.Kind is "word97")
        {
            return BuildUnsupportedAssessment(
                $"{failure.Message}. a Word 97-2003 file, which Create does not open: open it in Word with macros disabled, save it as a "
                + "Word Template (.dotx), or a Word Macro-Enabled Template (.dotm) to keep its macros for reading, and add the saved file",
                "none");
        }
        catch (Exception failure) when (failure is System.IO.IOException or System.IO.InvalidDataException)
        {
            return BuildUnsupportedAssessment(failure.Message, "none");
        }

        // The drafting aids are reloaded from their path on every call, so edits to that file show
        // up in the next assessment.
        var vocabulary = DraftingAids.Load(_systems.DraftingAidsPath);
        // Unlike the context in Prove, this one carries the latest stored version, so the import
        // can build on a template already migrated under this id.
        var context = new ImportContext
        {
            TemplateId = id,
            FileName = selectedName,
            Siblings = workspace.SiblingsOf(entry),
            Previous = LatestVersion(id),
            Placeholders = vocabulary.Placeholders,
        };
        var ranked = Ranked(workspace, entry, bytes, context, format);
        if (ranked.Count == 0)
        {
            // An empty ranking means no importer accepted the file name and bytes.
            return BuildUnsupportedAssessment("no importer reads it: it is not a Word file Create can open", "none");
        }
        // The first entry is the preferred importer when Ranked found one, otherwise the
        // best-scored one.
        var importer = ranked[0].Importer;

        var carried = 0;
        ImportResult result;
        Template template;
        PreparedWordTemplate prepared;
        string macros;
        string clauseText;
        try
        {
            result = LayeredImport.Import(importer, bytes, context, _importers.Importers);
            // A saved draft form wins over the previous version as the base, and the freshly
            // imported questions are merged onto it.
            var form = WithImportedQuestions(ReadDraftForm(id) ?? context.Previous, result.Form, id);
            // Content controls are read from the original bytes when the file is already Word,
            // otherwise from the importer's converted Docx.
            template = WithControlQuestions(form, WordFile.Is(selectedName, bytes) ? bytes : result.Docx, id);
            // The difference is the number of questions added from content controls: a form of 4
            // fields that grows to 7 gives 3. A null template or form counts as 0 fields.
            carried = (template?.Fields.Count ?? 0) - (form?.Fields.Count ?? 0);
            prepared = TemplateAuthoring.Prepare(
                id,
                result.Docx,
                context.Previous,
                [.. (template?.Fields ?? []).Select(field => field.Id)],
                vocabulary,
                template);
            // The same choice of bytes as above is used, so the macro status and clause text
            // describe the file the controls came from.
            var placed = WordFile.Is(selectedName, bytes) ? bytes : result.Docx;
            using var document = WordprocessingDocument.Open(new MemoryStream(placed, false), false, WordFile.Settings);
            macros = StatusWord(VbaProject.Of(document).Status);
            clauseText = ClauseText.Of(ClauseBlocks.Body(document));
        }
        catch (InvalidDataException failure) when (importer is PdfFormImporter)
        {
            // A PDF form that cannot be drafted well gets its own message; other importers' data
            // errors fall through to the next handler or propagate.
            return BuildUnsupportedAssessment($"Create cannot make a good Word draft of it: {failure.Message}", "none");
        }
        catch (Exception failure) when (failure is System.IO.IOException || WordFile.Unreadable(failure))
        {
            return BuildUnsupportedAssessment("it could not be read as a Word file: open it in Word, save it again, and add the saved file", "none");
        }

        // The carried finding goes first and has the confidence "carried", so it never pushes the
        // assessment into review on its own.
        var findings = ImportFindings.Of(result).Select(Finding).ToList();
        if (carried > 0)
        {
            findings.Insert(
                0,
                new MigrationFinding
                {
                    Kind = "question",
                    Confidence = "carried",
                    Text = carried == 1
                        ? "Carried 1 content control as a question"
                        : $"Carried {carried} content controls as questions",
                });
        }
        // Only controls bound to neither a slot nor a region and carrying a note count as
        // problems; an unlabelled control is named "A content control".
        var problems = prepared.Controls
            .Where(control => control.SlotId is null && control.RegionId is null && control.Note is not null)
            .Select(control => $"{(control.Label is { Length: > 0 } name ? name : "A content control")}: {control.Note}")
            .ToList();
        // Notes starting with the macro wording are left out of problems; the macro state is
        // reported through Macros.
        problems.AddRange(prepared.Notes.Where(note => !note.StartsWith("the file had macros", StringComparison.Ordinal)));
        // All undeclared fields become one problem. For example, two fields give "2 places ask
        // questions the draft doesn't have yet: " followed by their control labels, or their ids
        // where no label exists.
        problems.AddRange(
            prepared.UndeclaredFields.Count > 0
                ? [$"{MigrationCensus.Count(prepared.UndeclaredFields.Count, "place asks a question", "places ask questions")} the draft doesn't have yet: {string.Join(", ", prepared.UndeclaredFields.Select(ControlLabelFor))}"]
                : []);
        var places = prepared.Slots.Count;
        // The shingles are stored on the entry, so later assessments of other entries compare
        // against them; this entry only sees what the other entries hold right now.
        entry.Shingles = ClauseSimilarity.Shingles(clauseText);
        // Only another entry at least 0.7 similar is reported, along with its ratio rounded to two
        // places.
        var similar = ClauseSimilarity.Closest(
            entry.Shingles,
            workspace.Entries.Where(other => other != entry).Select(other => new ClauseSimilarity.Candidate(other.Id, other.Name, other.Shingles)),
            0.7);
        // Review is needed when nothing is controlled (no places and no regions), when any problem
        // exists, or when any finding is not "carried". For example, 3 places, no problems and
        // only the carried finding give "ready".
        var needsReview = places + prepared.Regions.Count == 0 || problems.Count > 0
            || findings.Any(finding => finding.Confidence != "carried");
        // Every ranked importer is listed with its score rounded to two places, so the owner can
        // pick a different reader.
        return new MigrationAssessment
        {
            Source = source,
            Status = needsReview ? "review" : "ready",
            Importer = importer.Id,
            ImporterLabel = importer.Label,
            Importers = [.. ranked.Select(scored => new MigrationImporterScore
            {
                Id = scored.Importer.Id,
                Label = scored.Importer.Label,
                Score = Math.Round(scored.Assessment.Score, 2),
                Reads = scored.Assessment.Reads,
                Leaves = scored.Assessment.Leaves,
            })],
            ProposedId = id,
            ProposedName = entry.LibraryTitle ?? MigrationNames.Proposed(entry.Name, WordFile.Is(selectedName, bytes) ? bytes : null, bytes),
            Questions = [.. (template?.Fields ?? []).Select(field => field.Label)],
            Places = places,
            Regions = prepared.Regions.Count,
            Findings = findings,
            Problems = problems,
            Macros = macros,
            Similar = similar is (var best, var ratio)
                ? new MigrationSimilar { Source = best.Id, Name = best.Name, Similarity = Math.Round(ratio, 2) }
                : null,
            Format = MigrationFormatView.Of(format),
            Pathway = MigrationFormats.Pathway(format, result, prepared, problems),
        };

        // A file this migration can't draft from: said once, with why, under the id and name it
        // would have had.
        MigrationAssessment BuildUnsupportedAssessment(string why, string macros) => new()
        {
            Source = source,
            Status = "unsupported",
            ProposedId = id,
            ProposedName = entry.LibraryTitle ?? MigrationNames.Proposed(entry.Name, null),
            Macros = macros,
            Unsupported = why,
            Format = MigrationFormatView.Of(format),
            Pathway = MigrationFormats.Pathway(format, null, null, []),
        };

        // A place's question by the label its content control carries, else by its id.
        string ControlLabelFor(string field) =>
            prepared.Controls.FirstOrDefault(control => control.FieldId == field && control.Label.Length > 0)?.Label ?? field;
    }

    /// <summary>
    /// Falls back to showing only the paragraphs of the old file as typed; if those cannot be read
    /// either, Made is empty and the reason still stands.
    /// </summary>
    private static MigrationProof AsTyped(string source, byte[] bytes, string why)
    {
        IReadOnlyList<string> made;
        try
        {
            made = MigrationProofs.Paragraphs(bytes);
        }
        catch (Exception failure) when (failure is System.IO.IOException || WordFile.Unreadable(failure))
        {
            made = [];
        }

        return new MigrationProof { Source = source, Unavailable = why, Made = made };
    }

    /// <summary>
    /// Returns null for an entry that is not a template or whose template is not a Word file;
    /// otherwise it lays out the original's pages for the given phrases.
    /// </summary>
    public static async Task<DraftLayoutResult> MigrationOriginalLayoutAsync(
        MigrationWorkspace workspace,
        string source,
        IReadOnlyList<string> phrases,
        CancellationToken cancellationToken)
    {
        var entry = Entry(workspace, source);
        if (!MigrationWorkspace.IsTemplate(entry))
        {
            return null;
        }
        var (name, bytes) = MigrationWorkspace.Template(entry);
        return WordFile.Is(name, bytes) ? await DraftLayout.OfAsync(bytes, cancellationToken, false, phrases, null).ConfigureAwait(false) : null;
    }

    public MigrationProof ProveMigration(
        MigrationWorkspace workspace,
        string source,
        IReadOnlyList<MigrationProofAnswer> given = null,
        byte[] document = null)
    {
        var entry = Entry(workspace, source);
        // A recorded id is reused; otherwise one is proposed from the file name among the ids
        // already taken.
        var id = RecordOf(workspace, entry.Key)?.Item1 ?? ProposeId(Path.GetFileNameWithoutExtension(entry.Name), TakenIds(), false);

        if (document is not null)
        {
            // A proof against a handed-over document is never cached, because it writes an archive
            // folder each time.
            return Prove(workspace, entry, source, id, given, document);
        }

        // The stamp joins the entry's state, today's local date and the serialized answers.
        // Changing any of them, or the day passing, makes the next call prove again.
        var stamp = string.Join(
            '|',
            StampOf(workspace, entry, id),
            _clock.GetLocalNow().Date.Ticks,
            JsonSerializer.Serialize(given ?? [], null as JsonSerializerOptions));
        // A hit returns the same proof object that was stored.
        if (entry.Proved is (var ticket, var made) && ticket == stamp)
        {
            return made;
        }

        var proven = Prove(workspace, entry, source, id, given, null);
        entry.Proved = (stamp, proven);
        return proven;
    }

    private MigrationProof Prove(
        MigrationWorkspace workspace,
        MigrationWorkspace.Entry entry,
        string source,
        string id,
        IReadOnlyList<MigrationProofAnswer> given,
        byte[] document)
    {
        // A proof carrying only a reason, with no paragraphs.
        MigrationProof Unavailable(string why) => new() { Source = source, Unavailable = why };

        IReadOnlyList<string> legacy = null;
        // The handed-over document is read first, so a non-Word document is reported before the
        // template is even looked at.
        if (document is not null)
        {
            try
            {
                legacy = MigrationProofs.Paragraphs(document);
            }
            catch (Exception failure) when (failure is System.IO.IOException || WordFile.Unreadable(failure))
            {
                return Unavailable("the finished document isn't a Word file (.docx): open it in Word, save it as a Word document, and choose that");
            }
        }

        if (!MigrationWorkspace.IsTemplate(entry))
        {
            return Unavailable("Create proves a template once it reads it; this file is not one it reads yet.");
        }

        string name;
        byte[] bytes;
        try
        {
            (name, bytes) = MigrationWorkspace.Template(entry);
        }
        catch (Exception failure) when (failure is System.IO.IOException or InvalidDataException)
        {
            return Unavailable(failure.Message);
        }

        var vocabulary = DraftingAids.Load(_systems.DraftingAidsPath);
        // No Previous version is set here, so the proof reflects the old file alone.
        var context = new ImportContext
        {
            TemplateId = id,
            FileName = name,
            Siblings = workspace.SiblingsOf(entry),
            Placeholders = vocabulary.Placeholders,
        };
        var ranked = Ranked(workspace, entry, bytes, context, Detected(workspace, entry));
        // A null or empty ranking leaves no importer, and only the typed paragraphs can be shown.
        var importer = ranked?.Count >= 1
            ? ranked[0]?.Importer
            : null;
        if (importer is null)
        {
            return AsTyped(source, bytes, "Create can't fill in this kind of old template to compare. Open the draft and check it by eye.");
        }

        // A markup importer is run directly rather than layered, and its Grammar is what lets the
        // old text be worked out for comparison.
        var draw = importer as MarkupTemplateImporter;
        // With no markup grammar and no finished document there is nothing to compare against, so
        // only the generated draft is shown.
        var layout = draw is null && document is null;
        // A unique temporary folder per proof; the finally block deletes it on every exit from the
        // try.
        var folder = Path.Combine(Path.GetTempPath(), "lornetec-create-proof", Guid.NewGuid().ToString("N"));

        try
        {
            ImportResult result;
            if (draw is not null)
            {
                using var stream = new MemoryStream(bytes, false);
                result = draw.Import(stream, context);
            }
            else
            {
                result = LayeredImport.Import(importer, bytes, context, _importers.Importers);
            }
            var form = WithControlQuestions(result.Form, WordFile.Is(name, bytes) ? bytes : result.Docx, id);
            // In layout mode a form with no questions would generate a blank draft, so the typed
            // paragraphs are shown instead.
            if (layout && (form is null || form.Fields is not { Count: > 0 }))
            {
                return AsTyped(source, bytes, "Create can't fill in this kind of old template to compare. Open the draft and check it by eye.");
            }

            // With no form, an empty template of version 0 under this id stands in so that
            // generation can still run.
            var template = form ?? new() { Id = id, Name = id, Version = 0 };
            var bytesFor = result.Docx;
            var clauses = new List<string>();
            clauses.AddRange(template.Fields.Select(field => field.Id));
            var prepared = TemplateAuthoring.Prepare(
                id,
                bytesFor,
                null,
                clauses,
                vocabulary,
                template);
            // The folder is created only after preparation succeeds.
            Directory.CreateDirectory(folder);

            // The stored copy has version 1 and points at the temporary folder, which is where its
            // Word template is written next.
            var stored = template with
            {
                Id = id,
                Version = 1,
                Slots = prepared.Slots,
                Regions = prepared.Regions,
                Terms = prepared.Terms,
                Directory = folder,
            };
            File.WriteAllBytes(stored.WordTemplatePath, prepared.Docx);

            // Every controlled place must say something, or this is a
            // blank draft and not a proof, so sample answers are used.
            var answers = MigrationProofs.SampleAnswers(stored);
            // A null given list is passed as empty.
            MigrationProofs.Given(stored, answers, given ?? []);
            var generated = DocumentGenerator.Generate(
                stored,
                answers,
                "migration-proof",
                _clock.GetLocalNow(),
                null,
                null,
                new LogicSources(_templates, null, null, null, null),
                null,
                null,
                "all",
                null);
            // Slots are keyed by field id; when a field fills several slots, the first slot's text
            // is used.
            var slots = generated.Slots.GroupBy(slot => slot.FieldId).ToDictionary(group => group.Key, group => group.First().Text, StringComparer.Ordinal);
            var made = MigrationProofs.Paragraphs(generated.Docx);
            // The draft is returned with the sample answers shown, next to the reason it cannot be
            // compared.
            if (layout)
            {
                return new MigrationProof
                {
                    Source = source,
                    Unavailable = "Create can't fill in this kind of old template to compare. Open the draft and check it by eye.",
                    Answers = MigrationProofs.Shown(stored, answers),
                    Made = made,
                };
            }

            // Only the markup importer yields a worked-out legacy side.
            var proved = draw is null
                ? null
                : MigrationProofs.Prove(draw.Grammar, bytes, stored, answers, slots, made);

            // Both the document that was handed over and the one Create has
            // just written are kept side by side in a new folder.
            if (document is not null)
            {
                // The handed-over document and the generated draft are written into a new archive
                // folder named from UTC now; legacy-side spans are dropped from Kept.
                var archived = MigrationCompare.NewFolder(_clock.GetUtcNow());
                var stem = Path.GetFileNameWithoutExtension(entry.Name);
                var legacyFile = Path.Combine(archived, stem + " (old template).docx");
                var madeFile = Path.Combine(archived, stem + " (Create draft).docx");
                File.WriteAllBytes(legacyFile, document);
                File.WriteAllBytes(madeFile, generated.Docx);
                return new MigrationProof
                {
                    Source = source,
                    Answers = MigrationProofs.Shown(stored, answers),
                    Legacy = legacy,
                    Made = proved?.Made ?? made,
                    Kept = [.. (proved?.Kept ?? []).Where(span => span.Side is not "legacy")],
                    LegacyFrom = "a document it made",
                    DocumentPath = legacyFile,
                    MadePath = madeFile,
                };
            }

            // The proof cannot be null here: with no document, a null draw already returned
            // through the layout branch.
            return new MigrationProof
            {
                Source = source,
                Answers = MigrationProofs.Shown(stored, answers),
                Legacy = proved.Legacy,
                Made = proved.Made,
                Kept = proved.Kept,
                LegacyFrom = "worked out from the template",
            };
        }
        catch (Exception failure) when (failure is System.IO.IOException || WordFile.Unreadable(failure))
        {
            // In layout mode a read failure still shows the typed paragraphs; otherwise it asks
            // for the file to be saved again.
            return layout ? AsTyped(source, bytes, "Create can't fill in this kind of old template to compare. Open the draft and check it by eye.")
                : Unavailable("it could not be read as a Word file: open it in Word, save it again, and add the saved file");
        }
        catch (InvalidOperationException failure)
        {
            return layout
                ? AsTyped(source, bytes, "Create can't fill in this kind of old template to compare. Open the draft and check it by eye.")
                : Unavailable("the draft could not be made yet (" + failure.Message + "): fix what the dry run lists, then prove it again");
        }
        finally
        {
            // Runs on success as well as on failure, so each proof's temporary template is
            // removed.
            if (Directory.Exists(folder))
            {
                Directory.Delete(folder, true);
            }
        }
    }

    /// <summary>
    /// Every importer that can take this file, best first, with the preferred
    /// importer, when one is found among them, moved to the front.
    /// </summary>
    private IReadOnlyList<RankedImporter> Ranked(
        MigrationWorkspace workspace,
        MigrationWorkspace.Entry entry,
        byte[] bytes,
        ImportContext context,
        DetectedFormat format)
    {
        // The registry ranks importers by file name, bytes and context.
        var ranked = _importers.Ranked(context.FileName, bytes, context);
        // The candidates are the owner's chosen reader, then the importer on the entry's record,
        // then the format's importer, with nulls dropped; the first of these that appears in the
        // ranking wins.
        var preferred = CandidateImporterIds()
            .FirstOrDefault(id => ranked.Any(scored => scored.Importer.Id == id));
        // For example, a ranking A, B, C with preferred C becomes C, A, B; with no preferred
        // importer the order is kept.
        return
        [
            .. ranked.Where(scored => scored.Importer.Id == preferred),
            .. ranked.Where(scored => scored.Importer.Id != preferred),
        ];

        // The reader the owner picked for this file, then the one its record was imported with,
        // then the one its format is read by.
        IEnumerable<string> CandidateImporterIds() =>
            new[]
            {
                workspace.Readers.GetValueOrDefault(entry.Key),
                RecordOf(workspace, entry.Key)?.Item2.Importer,
                MigrationFormats.ImporterFor(format.Id),
            }.OfType<string>();
    }

    /// <summary>
    /// Every content control in the produced Docx that the form does not already
    /// ask is added as a question.
    /// </summary>
    private static Template WithControlQuestions(Template form, byte[] docx, string id)
    {
        // Questions whose id the form already has are skipped, so imported questions are never
        // duplicated.
        List<TemplateField> questions;
        try
        {
            using var document = WordprocessingDocument.Open(new MemoryStream(docx, false), false, WordFile.Settings);
            questions = [.. ContentControlImporter.Questions(document).Where(question => form?.Field(question.Id) is null)];
        }
        catch (Exception failure) when (failure is System.IO.IOException || WordFile.Unreadable(failure))
        {
            // An unreadable Docx leaves the form as it was, which may be null.
            return form;
        }
        if (questions.Count == 0)
        {
            // The same form instance is returned when no new questions exist.
            return form;
        }
        var baseForm = form ?? new Template { Id = id, Name = id, Version = 0 };
        // New questions are appended after the existing fields, keeping their order.
        return baseForm with { Fields = [.. baseForm.Fields, .. questions] };
    }

    private DetectedFormat Detected(MigrationWorkspace workspace, MigrationWorkspace.Entry entry)
    {
        try
        {
            // Other files in the same folder are passed as shelf names so detection can see what
            // sits beside the file.
            var shelfNames = workspace.Entries
                .Where(other => other.Folder == entry.Folder && !ReferenceEquals(other, entry))
                .Select(other => other.Name)
                .ToList();
            return MigrationFormats.Detect(
                entry.Name,
                MigrationWorkspace.Bytes(entry),
                shelfNames,
                workspace.SiblingsOf(entry),
                DraftingAids.Load(_systems.DraftingAidsPath).Placeholders);
        }
        catch (System.IO.IOException failure)
        {
            // An IO failure while reading the file becomes the "unreadable" format, with the
            // failure message as its evidence, instead of throwing.
            return new DetectedFormat(
                "unreadable",
                MigrationFormats.Labels["unreadable"],
                1,
                [failure.Message]);
        }
    }
}
