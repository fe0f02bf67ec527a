/*
 * Gives template owners three services: a preview of a sample draft with the document number
 * stamped in, the drafting step for one row of a migration, and the test gate run over a template
 * version. The preview builds stamping rules, then hands a layout callback to
 * FirstThatLaysOutAsync, which tries the asked template or up to three others and turns failures
 * into refusals or a note. Migration drafting imports the row's source file, saves the draft and
 * resets its progress record to the draft state. GateAsync and GatedAsync both call RunGateAsync
 * and raise Gated with the result, and GatedAsync also stores the gate record on the version it
 * returns.
 */
using System.Globalization;
using Lornetec.HttpListener.Create.Configuration;
using Lornetec.HttpListener.Create.Extensibility;
using Lornetec.HttpListener.Create.Models;
using log4net;

namespace Lornetec.HttpListener.Create.Services;

public sealed partial class TemplateOwnerTools
{
    /// <summary>Lays a sample draft out with the document number stamped in the given format, placement and style.</summary>
    public async Task<PagePreview> DocIdPreviewAsync(string format, string placement, string style, string templateId, CancellationToken cancellationToken)
    {
        // Blank input falls back to defaults. An empty format becomes the bare {docId} token, and
        // a null or unknown placement becomes Footer. A blank style means no style check is made.
        var rules = new DocIdRules(
            string.IsNullOrWhiteSpace(format) ? "{docId}" : format,
            DocIdStamp.Placements.GetValueOrDefault(placement ?? string.Empty, DocIdPlacement.Footer),
            string.IsNullOrWhiteSpace(style) ? null : style,
            OldStampHandling.Leave,
            null);
        // The stamp text is rendered once and reused for each template tried. It is built from the
        // sample number, matter and author, with today's local date in the current culture.
        string text = DocIdStamp.Text(rules.Format, SampleDocId, SampleMatter, SampleAuthor, DateOnly.FromDateTime(_clock.GetLocalNow().DateTime), CultureInfo.CurrentCulture);
        // Starts true so that no style note is added when no template reaches the check. Each
        // attempt that draws a document overwrites it, so it ends up describing the last such
        // template.
        bool styleFound = true;
        PagePreview preview = await FirstThatLaysOutAsync(
            PreviewTemplates(),
            templateId,
            async (Template template) =>
                {
                    // The template is drawn as its thumbnail is, through an available publisher or
                    // none. When no style is asked for, styleFound is true; otherwise it is checked
                    // against the unstamped document of the template tried last.
                    var source = await ThumbnailDocumentAsync(_systems.Publisher is { IsAvailable: true } publisher ? publisher : null, template,
                        await File.ReadAllBytesAsync(template.WordTemplatePath!, cancellationToken).ConfigureAwait(false), cancellationToken).ConfigureAwait(false);
                    styleFound = rules.Style == null || DocIdStamp.TakesStyle(source, rules.Style);
                    return await DraftLayout.OfAsync(DocIdStamp.Apply(source, text, DocIdStamp.Properties(SampleDocId, SampleMatter), rules),
                        cancellationToken, false, null, null).ConfigureAwait(false);
                }, cancellationToken).ConfigureAwait(false);
        // A null preview means there were no templates at all. Otherwise the format problem and,
        // when the style was missing, a style note are appended to the preview's own notes.
        // OfType<string> drops whichever of the two is null, so a good format and a found style
        // add nothing.
        return preview is null ? null : preview with { Notes = [.. (preview.Notes ?? Enumerable.Empty<string>()).Concat(new[] { DocIdStamp.FormatProblem(rules.Format), styleFound ? null : $"{preview.TemplateName} has no paragraph style named “{rules.Style}”, so the number takes the look of the text round it. Name a style the firm's templates have." }).OfType<string>()] };
    }

    /// <summary>Saves the draft a migration row's source file makes and records the row as drafted.</summary>
    private async Task<MigrationDrafted> DraftedAsync(MigrationWorkspace workspace, MigrationWorkspace.Entry entry, MigrationImportRow row, MigrationRecord recorded, string recordsProblem, CancellationToken cancellationToken)
    {
        // saved and importer are set only inside the try, and each catch returns early, so both
        // are assigned by the time the record is built.
        DraftSaved saved;
        string importer;
        try
        {
            (string fileName, byte[] bytes) = MigrationWorkspace.Template(entry);
            Func<string, byte[]> siblings = workspace.SiblingsOf(entry);
            // Importers are ranked only when the row names none. The ranking sees the file name,
            // its sibling files, the drafting aids' placeholders and what was detected for the
            // entry.
            IReadOnlyList<RankedImporter> ranked = row.Importer != null
                ? Array.Empty<RankedImporter>()
                : Ranked(workspace, entry, bytes, new ImportContext { TemplateId = row.Id, FileName = fileName, Siblings = siblings, Placeholders = DraftingAids.Load(_systems.DraftingAidsPath).Placeholders }, Detected(workspace, entry));
            // A named importer wins, then the top-ranked one. With no candidates, null goes to
            // Prepare.
            string chosen = row.Importer ?? (ranked.Count > 0 ? ranked[0].Importer.Id : null);
            PrepareResult prepared = Prepare(row.Id, bytes, fileName, chosen, null, siblings, true, null);
            // The record keeps the importer Prepare reports, not the one chosen above.
            importer = prepared.Importer;
            Template form = WithControlQuestions(ReadDraftForm(row.Id), bytes, row.Id);
            // The saved form takes the row's trimmed name. It falls back to groups built from the
            // fields when it has none, and it keeps its own description unless that is blank, when
            // the library description is used if present.
            saved = SaveDraft(row.Id, form with
            {
                Name = row.Name.Trim(),
                Groups = form.Groups.Count > 0 ? form.Groups : ImportedGroups(form.Fields),
                Description = !string.IsNullOrWhiteSpace(form.Description) ? form.Description : entry.LibraryDescription ?? form.Description,
            });
        }
        catch (OwnerToolsRefusedException refused)
        {
            // Only these three exception types become an undrafted result; any other propagates. A
            // refusal's own code and message are passed through.
            return new MigrationDrafted { Source = row.Source, Id = row.Id, Drafted = false, Code = refused.Code, Error = refused.Message };
        }
        catch (IOException gone)
        {
            // Any IOException raised while drafting is reported as migrationSourceGone.
            return new MigrationDrafted { Source = row.Source, Id = row.Id, Drafted = false, Code = "migrationSourceGone", Error = gone.Message };
        }
        catch (InvalidDataException unsupported)
        {
            return new MigrationDrafted { Source = row.Source, Id = row.Id, Drafted = false, Code = "migrationUnsupported", Error = $"Create could not save it as a Word file: {unsupported.Message}." };
        }

        var step = new MigrationStep(_clock.GetLocalNow(), Who());
        // An existing record is reused, or else a new one is made. Either way its progress is
        // reset to a fresh draft, clearing checks, answers, decisions and the checked step, with
        // Recorded and Drafted both stamped with the same step.
        MigrationRecord record = (recorded ?? NewRecord(entry, step)) with
        {
            Importer = importer,
            State = "draft",
            Reason = null,
            Checks = new Dictionary<string, bool>(),
            Answered = Array.Empty<string>(),
            Decided = Array.Empty<MigrationDecision>(),
            Checked = null,
            Recorded = step,
            Drafted = step,
            NeedsLornetec = entry.Assessed?.Item2.Pathway?.Kind == "rebuild",
        };
        // When the caller already has a records problem, the record is not saved, and that problem
        // is reported instead.
        string progressProblem = recordsProblem ?? await SaveRecordAsync(workspace, row.Id, record, cancellationToken, null).ConfigureAwait(false);
        // The cached assessment gets a fresh stamp only when it proposed this same id and
        // importer; otherwise it is left as it was.
        if (entry.Assessed is { } assessed && assessed.Item2.ProposedId == row.Id && assessed.Item2.Importer == importer)
        {
            entry.Assessed = (StampOf(workspace, entry, row.Id), assessed.Item2);
        }

        // Drafted is true here even when the draft or record save reported a problem; those go in
        // Problem and ProgressProblem.
        return new MigrationDrafted { Source = row.Source, Id = row.Id, Drafted = true, Problem = saved.Problem, ProgressProblem = progressProblem };
    }

    /// <summary>The named template laid out, or - when none is named or it is not there - the first of the first three that lays out.</summary>
    /// <exception cref="OwnerToolsRefusedException">The named template's Word file can't be read, or it can't be drawn.</exception>
    private static async Task<PagePreview> FirstThatLaysOutAsync(IReadOnlyList<Template> templates, string templateId, Func<Template, Task<DraftLayoutResult>> lay, CancellationToken cancellationToken)
    {
        // Every template is offered as a choice, not only the ones tried.
        List<PreviewTemplate> available = templates.Select(template => new PreviewTemplate(template.Id, template.Name)).ToList();
        Template asked = templates.FirstOrDefault(t => t.Id == templateId);
        // A named template that exists is tried alone with no fallback, so it either lays out or
        // the call is refused. An id not in the list falls through to the first three.
        if (asked is not null)
        {
            try
            {
                return new PagePreview(await lay(asked).ConfigureAwait(false), asked.Id, asked.Name, available);
            }
            catch (Exception failure) when (WordFile.Unreadable(failure))
            {
                throw Refused(OwnerToolsRefusedException.Kinds.Unprocessable, "wordFileUnreadable", $"Create can't read the Word file of {asked.Name}. Pick another template to see it on.");
            }
            catch (Exception failure) when (!cancellationToken.IsCancellationRequested && failure is not OwnerToolsRefusedException)
            {
                LogManager.GetLogger(typeof(TemplateOwnerTools)).Warn($"Preview of {asked.Id} failed: {failure}");
                throw Refused(OwnerToolsRefusedException.Kinds.Unprocessable, "previewFailed", $"Create couldn't draw {asked.Name}: {failure.Message} Pick another template to see it on.");
            }
        }

        Exception lastError = null;
        // Up to three templates are tried in order, and the first that lays out wins. A failure is
        // logged and skipped, and only the first error is kept for the note.
        foreach (Template template in templates.Take(3))
        {
            try
            {
                return new PagePreview(await lay(template).ConfigureAwait(false), template.Id, template.Name, available);
            }
            catch (Exception failure) when (!cancellationToken.IsCancellationRequested)
            {
                LogManager.GetLogger(typeof(TemplateOwnerTools)).Warn($"Preview passed over {template.Id}: {failure.Message}");
                lastError ??= failure;
            }
        }

        // When every tried template failed, an empty layout on the first template is returned with
        // a note naming them. For example, A, B and C all failing gives "Create couldn't draw A,
        // B, C:" followed by the first error.
        if (lastError != null && templates.Count > 0)
        {
            return new PagePreview(new DraftLayoutResult(Array.Empty<LaidPage>(), string.Empty, Array.Empty<LaidMark>(), "", null), templates[0].Id, templates[0].Name, available)
            {
                Notes = [$"Create couldn't draw {string.Join(", ", templates.Take(3).Select(template => template.Name))}: {lastError.Message} Pick another template to see it on."],
            };
        }

        // Reached only when the template list is empty.
        return null;
    }

    /// <summary>Runs the gate over the draft of <paramref name="id"/>, or over its latest published version when there is no draft.</summary>
    /// <exception cref="OwnerToolsRefusedException">The draft is invalid, or there is neither a draft nor a published version.</exception>
    public async Task<TemplateGateResult> GateAsync(string id, CancellationToken cancellationToken)
    {
        RequireTemplateId(id);
        Template draft = ReadDraftForm(id);
        Template version;
        // A draft counts only when both its form and its Word file exist; otherwise the latest
        // published version is tested.
        if (draft is not null && File.Exists(DraftPath(id, DraftWordTemplate)))
        {
            // Check returns null for a valid draft and a message otherwise.
            string check = Check(id, draft);
            if (check != null)
            {
                throw new OwnerToolsRefusedException(OwnerToolsRefusedException.Kinds.Unprocessable, "draftInvalid", check);
            }

            // The draft is tested as the version publishing would make next from it, with its
            // files read from the draft folder.
            version = TemplatePublishing.NextVersion(draft, draft.Slots, LatestVersion(id))
                      with { Directory = DraftFolder(id) };
        }
        else
        {
            version = LatestVersion(id) ?? throw new OwnerToolsRefusedException(OwnerToolsRefusedException.Kinds.NotFound, "draftNotFound", $"There is no draft or published version of '{id}' to test.");
        }

        TemplateGateResult result = await RunGateAsync(version, cancellationToken).ConfigureAwait(false);
        // A standalone check is never an override, so Gated gets the stage name "check" and
        // overridden false.
        Gated?.Invoke(new TemplateGateRun(result, "check", false));
        return result;
    }

    /// <summary>Runs the gate over the version about to be submitted or published and keeps its record, with the owner's reason when it failed.</summary>
    /// <exception cref="OwnerToolsRefusedException">The gate failed and no reason was given.</exception>
    private async Task<Template> GatedAsync(string id, Template version, string reason, string at, CancellationToken cancellationToken)
    {
        // The version is always tested from the draft folder, whatever directory it carried.
        TemplateGateResult result = await RunGateAsync(version with { Directory = DraftFolder(id) }, cancellationToken).ConfigureAwait(false);
        bool overridden = !result.Passed;
        // A failed gate goes on only with a reason. For example, 3 failures of 10 checks at
        // "submit" give "3 tests of 10 failed, so it is not submitted"; any stage other than
        // "submit" reads as published.
        if (overridden && string.IsNullOrWhiteSpace(reason))
        {
            string done = at == "submit" ? "submitted" : "published";
            throw new OwnerToolsRefusedException(OwnerToolsRefusedException.Kinds.Unprocessable, "gateFailed", $"{(result.Failed == 1 ? "1 test" : result.Failed.ToString(CultureInfo.InvariantCulture) + " tests")} of {result.Checks.ToString(CultureInfo.InvariantCulture)} failed, so it is not {done}. Put them right, or say why it should be {done} anyway: the reason is kept with the version.");
        }

        // Gated is raised only once the gate has passed or been overridden, never for a refused
        // run.
        Gated?.Invoke(new TemplateGateRun(result, at, overridden));
        TemplatePublished published = version.Published;
        // version.Published must be set, since its fields are copied into a new TemplatePublished.
        // Its Gate holds the result recorded with the reason.
        return version with
        {
            Published = new TemplatePublished
            {
                At = published.At,
                By = published.By,
                Notes = published.Notes,
                ApprovedBy = published.ApprovedBy,
                ApprovedAt = published.ApprovedAt,
                Gate = result.Record(reason),
            },
        };
    }
}
