/*
 * Builds thumbnail documents for drafts and takes back the work of a template import, either for
 * whole templates or for one shared answer. The thumbnail is rendered from a temporary copy of the
 * draft's Word template, with answers drawn from the first stored gate fixture when a publisher is
 * available. Both undo methods first load the import's records, or obtain them through
 * DecidableAsync, and then change the library record before touching the local draft. The
 * workspace's Records are refreshed from the library on each whole-template undo.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Text.Json;
using Lornetec.HttpListener.Create.Configuration;
using Lornetec.HttpListener.Create.Models;
using log4net;

namespace Lornetec.HttpListener.Create.Services;

public sealed partial class TemplateOwnerTools
{
    /// <summary>This draft's thumbnail, as a word file.</summary>
    private async Task<byte[]> ThumbnailDocumentAsync(ILibraryPublisher? publisher, Template version, byte[] wordTemplate, CancellationToken cancellationToken)
    {
        // Without a publisher there are no stored fixtures, so the thumbnail is filled only from
        // the template and prefilled answers.
        IReadOnlyList<TemplateGateFixture> stored = publisher is null ? [] : await StoredFixturesAsync(publisher, version.Id, cancellationToken).ConfigureAwait(false);
        TemplateGateFixture? sample = stored.Count > 0 ? stored[0] : null;
        Dictionary<string, string> answers = TemplateThumbnails.Answers(version, _templates, sample, Prefilled);
        // A fresh GUID-named folder per call keeps simultaneous renders from overwriting each
        // other's Word file.
        string directory = Path.Combine(Path.GetTempPath(), "create-thumbnail-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        try
        {
            await File.WriteAllBytesAsync(Path.Combine(directory, DraftWordTemplate), wordTemplate, cancellationToken).ConfigureAwait(false);
            // The template copy points at the temporary folder so the generator reads the Word
            // file just written there.
            Template placed = version with { Directory = directory };
            GeneratedDocument made = DocumentGenerator.Generate(placed, answers, "thumbnail", _clock.GetLocalNow(), sample?.Matter, _templates.Identity?.LibraryId.ToString(), new LogicSources(_templates, null, null, null, null), null, null, "all", null);
            return TemplateThumbnails.WithoutGuidance(made.Docx);
        }
        finally
        {
            // The folder is removed whether generation succeeds or throws.
            Directory.Delete(directory, recursive: true);
        }
    }

    /// <summary>Reinstate every template this workspace retired, leaving what was published as it stood.</summary>
    public async Task<MigrationUndone> UndoMigrationAsync(MigrationWorkspace workspace, MigrationUndo undo, CancellationToken cancellationToken)
    {
        ILibraryPublisher publisher = Publisher("This computer has no template library, so there is no migration to take back. Set one in the Lornetec Create settings.");
        (IReadOnlyDictionary<string, MigrationRecord> records, string? refused) = await MigrationRecordsAsync(cancellationToken).ConfigureAwait(false);
        if (refused is not null)
        {
            // A library that cannot list its records stops the whole undo before any template is
            // touched.
            throw new OwnerToolsRefusedException(OwnerToolsRefusedException.Kinds.LibraryRefused, "libraryUnlisted", refused);
        }
        workspace.Records = records;
        // A blank or all-whitespace reason counts as none. For example, "  " makes each record be
        // forgotten, while "duplicate" keeps it as skipped with that reason.
        string? reason = undo.Reason?.Trim() is { Length: > 0 } trimmed ? trimmed : null;
        MigrationStep step = new(_clock.GetLocalNow(), Who());
        List<string> removed = [];
        List<MigrationUndoRefusal> refusals = [];
        // Repeated ids are handled once, compared ordinally, and a null list yields empty Removed
        // and Refused lists.
        foreach (string id in (undo.TemplateIds ?? []).Distinct(StringComparer.Ordinal))
        {
            RequireTemplateId(id);
            // A template that is now published is refused rather than unpublished.
            if (_templates.Find(id) is not null)
            {
                refusals.Add(new(id, "It is published: retire it in Templates instead."));
                continue;
            }
            // Only ids the import recorded can be undone.
            if (workspace.Records.GetValueOrDefault(id) is not { } record)
            {
                refusals.Add(new(id, "Bring in templates did not make it."));
                continue;
            }
            // The draft is deleted before its record changes, so a locked file leaves both the
            // draft and its record as they were.
            if (DraftIds().Contains(id))
            {
                try
                {
                    DeleteDraft(id);
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                    LogManager.GetLogger(typeof(TemplateOwnerTools)).Warn("Undo left draft " + id + " whole: " + e.Message);
                    refusals.Add(new(id, "Word or another program has it open, so it was left whole. Close it, then try again."));
                    continue;
                }
            }
            // Each branch returns a refusal message, or null when the library accepted the change.
            string? refusal = reason is not null
                ? await SaveRecordAsync(workspace, id, record with { State = "skipped", Reason = reason, Recorded = step }, cancellationToken, publisher).ConfigureAwait(false)
                : await ForgetRecordAsync(workspace, id, publisher, cancellationToken).ConfigureAwait(false);
            if (refusal is not null)
            {
                refusals.Add(new(id, refusal));
            }
            else
            {
                removed.Add(id);
            }
        }
        // Every distinct id ends up in exactly one of the two lists.
        return new()
        {
            Removed = removed,
            Refused = refusals,
        };
    }

    /// <summary>Put one shared answer back to what this import found on the template that changed it.</summary>
    public async Task<MigrationSharedQuestions> UndoSharedAsync(MigrationWorkspace workspace, MigrationDecisionUndo undo, CancellationToken cancellationToken)
    {
        ILibraryPublisher publisher = Publisher("This computer has no template library to record progress in. Set one in the Lornetec Create settings.");
        (string templateId, Template record, int index, MigrationRecord progress) = (await DecidableAsync(workspace, undo.Field, [undo.TemplateId], cancellationToken).ConfigureAwait(false))[0];
        // The question must have a recorded shared decision on this template, or the call is
        // refused as invalid.
        MigrationDecision decision = progress.Decided.FirstOrDefault(found => found.Field == undo.Field)
            ?? throw new OwnerToolsRefusedException(OwnerToolsRefusedException.Kinds.Invalid, "requestInvalid", "This draft does not use a shared decision for the question.");
        MigrationStep step = new(_clock.GetLocalNow(), Who());
        // The record is rewritten first, without that decision and with a new step, before the
        // draft is changed.
        await RecordDecidedAsync(workspace, publisher, templateId, progress with { Decided = [.. progress.Decided.Where(found => found != decision)], Recorded = step }, cancellationToken).ConfigureAwait(false);
        // The field at the found index is replaced by the copy saved in the decision's Before
        // JSON.
        SaveDraft(templateId, record with { Fields = Replaced(record.Fields, index, JsonSerializer.Deserialize<TemplateField>(decision.Before, CreateJson.Options)!) });
        // The answer is the shared-question list recomputed after the change.
        return await SharedQuestionsAsync(workspace, cancellationToken).ConfigureAwait(false);
    }
}
