using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using DocumentFormat.OpenXml.Packaging;
using Lornetec.HttpListener.Create.Configuration;
using Lornetec.HttpListener.Create.Extensibility;
using Lornetec.HttpListener.Create.Models;
using Lornetec.HttpListener.Create.Sources;

namespace Lornetec.HttpListener.Create.Services;

/// <summary>
/// What the Migration workspace asks of the application: old templates brought in as drafts,
/// each one's record kept in the library, and places and parts marked on a draft's page.
/// </summary>
public sealed partial class TemplateOwnerTools
{
	/// <summary>One finding as the workspace shows it — its confidence as one word.</summary>
	private static MigrationFinding Finding(ImportNote note) => new()
	{
		Kind = note.Kind,
		Confidence = note.Confidence switch
		{
			ImportConfidence.Carried => "carried",
			ImportConfidence.Check => "check",
			_ => "rebuild",
		},
		Text = note.Text,
		Excerpt = note.Excerpt,
		Where = note.Where,
	};

	/// <summary>The reading's status as one word.</summary>
	private static string StatusWord(VbaStatus status) => status switch
	{
		VbaStatus.Read => "read",
		VbaStatus.Locked => "locked",
		VbaStatus.NoSource => "noSource",
		VbaStatus.Unreadable => "unreadable",
		_ => "none",
	};

	/// <summary>What one reading of a file's programming is: how it went and what it found, with its source
	/// only while the file may be shown (and, for a locked file, the person has agreed).</summary>
	public static MigrationMacros MacrosOf(MigrationWorkspace workspace, string source, bool lockedSourceShown)
	{
		MigrationWorkspace.Entry entry = Entry(workspace, source);
		VbaProject project;
		try
		{
			using MemoryStream stream = new MemoryStream(MigrationWorkspace.Template(entry).Item2, writable: false);
			using WordprocessingDocument document = WordprocessingDocument.Open(stream, false, WordFile.Settings);
			project = VbaProject.Of(document);
		}
		catch (Exception error) when (error is IOException || WordFile.Unreadable(error))
		{
			// A file that is not a readable Word file gives a status instead of an exception.
			return new MigrationMacros { Status = "unreadable", Problem = "it could not be read as a Word file" };
		}

		// For a locked project, source and finding excerpts are withheld unless the person agreed
		// to see them. Module names and line counts are always returned.
		bool shown = !project.IsLocked || lockedSourceShown;
		return new MigrationMacros
		{
			Status = StatusWord(project.Status),
			SourceShown = shown,
			Modules = project.Modules.Select(module =>
				new MigrationModule
				{
					Name = module.Name,
					Kind = module.Kind,
					Lines = module.Lines.Count,
					Source = shown ? module.Lines : null,
				}).ToList(),
			Findings = VbaPatterns.Find(project).Findings
				.Select<ImportNote, MigrationFinding>(finding =>
					Finding(!shown ? finding with { Excerpt = null } : finding))
				.ToList(),
			Problem = project.Problem,
		};
	}

	/// <summary>
	/// Brings a tick of templates into the library. Each is brought on its own, so one that cannot be
	/// brought does not stop the rest: the records are read once, and each row is checked before its
	/// file is drafted.
	/// </summary>
	public async Task<MigrationImported> ImportMigrationAsync(
		MigrationWorkspace workspace,
		IReadOnlyList<MigrationImportRow> rows,
		CancellationToken cancellationToken)
	{
		(IReadOnlyDictionary<string, MigrationRecord> records, string recordsProblem) = await MigrationRecordsAsync(cancellationToken).ConfigureAwait(false);
		// The records are read once for the tick. Because repeated ids are refused, no row can
		// depend on a record another row saves during this tick. A listing problem does not stop
		// the import; it is passed on to each draft.
		workspace.Records = records;

		// Identities taken in the library or a draft here, and ids repeated within this tick.
		HashSet<string> taken = TakenIds();
		// Repeats are found over the whole tick before any row is drafted, so every row sharing an
		// id fails, not only the later ones. Ids that differ only in case are not counted as
		// repeats.
		HashSet<string> repeated = rows
			.GroupBy(row => row.Id, StringComparer.Ordinal)
			.Where(group => group.Count() > 1)
			.Select(group => group.Key)
			.ToHashSet(StringComparer.Ordinal);

		List<MigrationDrafted> results = new();
		foreach (MigrationImportRow row in rows)
		{
			MigrationWorkspace.Entry? entry = workspace.Find(row.Source);
			MigrationRecord? recorded = records.GetValueOrDefault(row.Id);
			// Checks run in this order and the first one that fails names the row's failure.
			if (entry == null)
			{
				results.Add(MigrationFailure("migrationSourceGone", "The workspace no longer has this file: add it again.", row));
			}
			else if (!MigrationWorkspace.IsTemplate(entry))
			{
				results.Add(MigrationFailure("migrationUnsupported", "Create does not import this kind of file yet.", row));
			}
			else if (!TemplateId.IsValid(row.Id))
			{
				results.Add(MigrationFailure("templateIdInvalid", "A template id is lower-case letters, digits and hyphens, starting with a letter or digit.", row));
			}
			else if (repeated.Contains(row.Id))
			{
				results.Add(MigrationFailure("idRepeated", $"Two files chosen have the id '{row.Id}'.", row));
			}
			else if (recorded != null && recorded.Source.Key != entry.Key)
			{
				// An id already recorded for this same file, matched by its key, passes on, so
				// bringing the file in again continues its record.
				results.Add(MigrationFailure("idTaken", $"'{row.Id}' is recorded for another file, {recorded.Source.Name}. Choose another id.", row));
			}
			else if (recorded == null && taken.Contains(row.Id))
			{
				// The general taken check applies only when there is no record. Otherwise a file's
				// own earlier import would make its id look taken.
				results.Add(MigrationFailure("idTaken", $"The library or a draft on this computer already has '{row.Id}'. Ids are never reused: choose another.", row));
			}
			else if (string.IsNullOrWhiteSpace(row.Name))
			{
				results.Add(MigrationFailure("nameMissing", "Give the template a name.", row));
			}
			else
			{
				// Rows are drafted one at a time, in the order given.
				results.Add(await DraftedAsync(workspace, entry, row, recorded, recordsProblem, cancellationToken).ConfigureAwait(false));
			}
		}

		return new MigrationImported { Rows = results };
	}

	/// <summary>
	/// The groups the brought questions fall into, in the order they are first asked; a whole that asks
	/// nothing gets one group over the whole matter.
	/// </summary>
	internal static IReadOnlyList<TemplateGroup> ImportedGroups(IReadOnlyList<TemplateField> fields)
	{
		// With no questions, the template gets one group, "matter", over the whole document.
		if (fields.Count == 0)
		{
			return new[] { new TemplateGroup { Id = "matter", Label = "Questions" } };
		}

		// Groups keep the order in which they are first asked. For example, a, b, a gives a, b.
		// Without a known label, a group's label is built from its id.
		return fields
			.Select(field => field.Group)
			.Distinct(StringComparer.Ordinal)
			.Select(id => new TemplateGroup { Id = id, Label = GroupLabels.GetValueOrDefault(id) ?? BookmarkImporter.LabelFrom(id) })
			.ToList();
	}

	/// <summary>A fresh record for a file brought in: where it came from, as a draft.</summary>
	private static MigrationRecord NewRecord(MigrationWorkspace.Entry entry, MigrationStep step) => new()
	{
		Source = new MigrationRecordSource
		{
			Key = entry.Key,
			Name = entry.Name,
			Folder = entry.Folder,
			Path = entry.Path,
			Size = entry.Size,
		},
		State = "draft",
		Recorded = step,
	};

	/// <summary>Takes a template's record out of the library; what went wrong, or null.</summary>
	private static async Task<string?> ForgetRecordAsync(
		MigrationWorkspace workspace, string id, ILibraryPublisher publisher, CancellationToken cancellationToken)
	{
		try
		{
			// The local record is dropped only after the library delete succeeds, so the workspace
			// never claims less than the library holds.
			await publisher.DeleteAsync(MigrationProgress.PathOf(id), cancellationToken).ConfigureAwait(false);
		}
		catch (Exception error) when (error is IOException or UnauthorizedAccessException or HttpRequestException or LibraryWriteException)
		{
			return "The library kept its record: " + (error is UnauthorizedAccessException
				? "You can read the template library but not publish to it. Ask whoever runs it for write access."
				: error.Message);
		}

		// The dictionary is rebuilt with the ordinal comparer so lookups by id stay exact.
		workspace.Records = workspace.Records
			.Where(record => record.Key != id)
			.ToDictionary(record => record.Key, record => record.Value, StringComparer.Ordinal);
		return null;
	}

	/// <summary>Sets a template's record down in the library; what went wrong, or null.</summary>
	private async Task<string?> SaveRecordAsync(
		MigrationWorkspace workspace, string id, MigrationRecord record, CancellationToken cancellationToken,
		ILibraryPublisher? publisher = null)
	{
		// A publisher passed in is used as given. The system's publisher is used only while it
		// reports itself available.
		if (publisher == null)
		{
			ILibraryPublisher? available = _systems.Publisher;
			publisher = available != null && available.IsAvailable ? available : null;
		}

		if (publisher == null)
		{
			return "This computer has no template library, so progress is not kept.";
		}

		try
		{
			await MigrationProgress.SaveAsync(publisher, id, record, cancellationToken).ConfigureAwait(false);
		}
		catch (Exception error) when (error is IOException or UnauthorizedAccessException or HttpRequestException or LibraryWriteException)
		{
			return "The library did not take the progress: " + (error is UnauthorizedAccessException
				? "You can read the template library but not publish to it. Ask whoever runs it for write access."
				: error.Message);
		}

		// The dictionary is copied rather than changed in place, so a caller still holding the
		// earlier records, as the import loop does, keeps the view it read. The copy also keeps
		// ordinal lookups.
		workspace.Records = new Dictionary<string, MigrationRecord>(workspace.Records, StringComparer.Ordinal) { [id] = record };
		return null;
	}

	/// <summary>Who is doing this: the signed-in person, else the account on this computer.</summary>
	private string Who() => Me()?.Name ?? Environment.UserName;

	/// <summary>Drafts that are still on offer and ask this question.</summary>
	private async Task<List<(string Id, Template Form, int Index, MigrationRecord Record)>> DecidableAsync(
		MigrationWorkspace workspace, string field, IReadOnlyList<string> ids, CancellationToken cancellationToken)
	{
		(IReadOnlyDictionary<string, MigrationRecord> records, string? problem) = await MigrationRecordsAsync(cancellationToken).ConfigureAwait(false);
		// Unlike an import, a decision is refused when the records cannot be listed, because it
		// must save onto them.
		if (problem != null)
		{
			throw new OwnerToolsRefusedException(OwnerToolsRefusedException.Kinds.LibraryRefused, "libraryUnlisted", problem);
		}

		workspace.Records = records;
		if (ids.Count == 0)
		{
			throw new OwnerToolsRefusedException(OwnerToolsRefusedException.Kinds.Invalid, "requestInvalid", "Tick the drafts to use it in.");
		}

		List<(string Id, Template Form, int Index, MigrationRecord Record)> decidable = new();
		// Ids ticked twice are decided once.
		foreach (string id in ids.Distinct(StringComparer.Ordinal))
		{
			int at = -1;
			// This is all or nothing. The first id that is not a draft, has no form, or does not
			// ask the field throws, so no id is decided. The index is assigned only when the
			// earlier tests pass.
			if (records.GetValueOrDefault(id) is { State: "draft" } record && ReadDraftForm(id) is { } form
				&& (at = form.Fields.ToList().FindIndex(asked => asked.Id == field)) >= 0)
			{
				decidable.Add((id, form, at, record));
			}
			else
			{
				throw new OwnerToolsRefusedException(OwnerToolsRefusedException.Kinds.NotFound, "draftNotFound", $"The draft '{id}' no longer asks this question: look again.");
			}
		}

		return decidable;
	}

	private async Task RecordDecidedAsync(
		MigrationWorkspace workspace, ILibraryPublisher publisher, string id, MigrationRecord record,
		CancellationToken cancellationToken)
	{
		string? refusal = await SaveRecordAsync(workspace, id, record, cancellationToken, publisher).ConfigureAwait(false);
		if (refusal != null)
		{
			throw new OwnerToolsRefusedException(OwnerToolsRefusedException.Kinds.LibraryRefused, "libraryRefused", refusal);
		}
	}

	/// <summary>
	/// The index must be an index of fields. For example, [a, b, c] with index 1 gives [a, new, c].
	/// </summary>
	private static IReadOnlyList<TemplateField> Replaced(IReadOnlyList<TemplateField> fields, int at, TemplateField field) =>
		new List<TemplateField>(fields.Take(at)) { field }.Concat(fields.Skip(at + 1)).ToList();

	/// <summary>
	/// The asked shape of one answer kept or changed — its label, kind, reference and options
	/// substituted, the rest of the definition kept, and its default dropped once its kind changes.
	/// </summary>
	private static TemplateField Decided(TemplateField field, MigrationDecision decision)
	{
		// The field is round-tripped through JSON so that properties this method does not name are
		// kept. The keys set below must match the names CreateJson.Options writes, or they are
		// added as extra keys instead of replacing the existing ones.
		JsonObject asked = JsonSerializer.SerializeToNode(field, CreateJson.Options)!.AsObject();
		asked["label"] = decision.Label;
		asked["type"] = decision.Type;
		asked["binding"] = decision.Binding == null ? null : JsonSerializer.SerializeToNode(decision.Binding, CreateJson.Options);
		asked["options"] = JsonSerializer.SerializeToNode(decision.Options, CreateJson.Options);
		// An old default may not fit a new kind, so it is dropped only when the type changes.
		if (decision.Type != field.Type)
		{
			asked.Remove("default");
		}

		return JsonSerializer.Deserialize<TemplateField>(asked, CreateJson.Options)!;
	}

	/// <summary>
	/// Marks a stretch of words in a draft's document as a new place the draft now fills — a
	/// name, a date or an amount, set to a question the draft asks or to a new one.
	/// </summary>
	public PrepareResult MarkPlace(string id, string source, int paragraph, int start, string words, string? fieldId, string? label, bool force = false)
	{
		if (words.Trim().Length == 0)
		{
			// A blank stretch can only have been chosen by mistake; matching it would start the
			// draft for nothing.
			throw Refused(OwnerToolsRefusedException.Kinds.Invalid, "wordingTooShort", "Pick some words on the page.");
		}

		// The limit counts the trimmed words, but the words go to Mark as given, so start still
		// points at the untrimmed stretch.
		if (words.Trim().Length > MostWordsInAPlace)
		{
			throw Refused(
				OwnerToolsRefusedException.Kinds.Invalid,
				"wordingTooLong",
				"That's more than an answer fills. A place is a name, a date or an amount; to show or leave out whole sentences, pick their paragraphs on the Document parts tab.");
		}

		// This may start the draft before any edit is made.
		PageQuestion question = Question(id, fieldId, label);
		return EditFromPage(
			id,
			source,
			edits =>
				TemplateAuthoring.Mark(edits, ParagraphAt(edits, paragraph), start, words, question.FieldId),
			question.New ? new[] { new NewQuestion(question.FieldId, question.Name, "text") } : null,
			force);
	}

	/// <summary>
	/// Clears the placing at a spot on the draft's page and says again what is at it now.
	/// </summary>
	public PrepareResult UnmarkPlace(string id, string source, string slotId, bool force = false) =>
		EditFromPage(id, source, edits => TemplateAuthoring.Unmark(edits, slotId), null, force);

	/// <summary>
	/// Names a stretch of the draft's own document as a part: once a named answer everything
	/// between the two paragraphs is shown only to those who gave that answer, once a list's
	/// answer it is shown once for each given row, and otherwise it is a region of its own.
	/// </summary>
	public PrepareResult MarkPart(string id, string source, int first, int last, string name, string? whenFieldId, string? repeatFieldId, bool force = false)
	{
		if (string.IsNullOrWhiteSpace(name))
		{
			throw Refused(OwnerToolsRefusedException.Kinds.Invalid, "partNameMissing", "Give the part a name.");
		}

		// A repeat takes precedence when both fields are given. For example, the field "parties"
		// gives "repeat:parties". A region's name is trimmed.
		string tag = repeatFieldId is { Length: > 0 } repeated
			? "repeat:" + repeated
			: whenFieldId is { Length: > 0 } asked
				? "if:" + asked
				: "region:" + name.Trim();
		return EditFromPage(id, source, edits => Part(edits, first, last, name, tag), null, force);
	}

	/// <summary>
	/// Takes the naming off a part of the draft's page, so what it held is shown as the document says it.
	/// </summary>
	public PrepareResult UnmarkPart(string id, string source, string regionId, bool force = false) =>
		EditFromPage(id, source, edits => UnwrapRegion(edits, id, regionId), null, force);

	/// <summary>
	/// The question a page edit is for: one the draft asks, by id, or a new one made from a label;
	/// the draft is started first if it has no document yet.
	/// </summary>
	private PageQuestion Question(string id, string? fieldId, string? label)
	{
		RequireTemplateId(id);
		// The draft's document must exist before its questions can be read and a place marked on
		// it.
		if (!File.Exists(DraftPath(id, DraftWordTemplate)))
		{
			StartDraft(id);
		}

		// A draft without a form is treated as asking nothing.
		IReadOnlyList<TemplateField> fields = ReadDraftForm(id)?.Fields ?? Array.Empty<TemplateField>();
		if (!string.IsNullOrEmpty(fieldId))
		{
			TemplateField chosen = fields.FirstOrDefault(candidate => candidate.Id == fieldId)
				?? throw Refused(OwnerToolsRefusedException.Kinds.NotFound, "fieldNotFound", "That question isn't in the draft any more.");
			return new PageQuestion(chosen.Id, chosen.Label, false);
		}

		string name = label?.Trim() ?? "";
		string made = TemplateAuthoring.FieldFrom(name)
			?? throw Refused(OwnerToolsRefusedException.Kinds.Invalid, "invalidLabel", "Give the question a name with letters in it.");
		// A label whose id the draft already asks is refused rather than quietly merged.
		TemplateField? existing = fields.FirstOrDefault(candidate => candidate.Id == made);
		if (existing != null)
		{
			throw Refused(OwnerToolsRefusedException.Kinds.Conflict, "questionExists", $"The template already asks “{existing.Label}”: choose it instead of a new question.");
		}

		return new PageQuestion(made, name, true);
	}

	/// <summary>True while the copy is still open in Word; with no app behind it (a test) there is nothing to judge by, so it is taken on faith.</summary>
	private bool StillOpen(string copy) =>
		_app == null || _app.OpenWordDocuments().Any(open => string.Equals(open, copy, StringComparison.OrdinalIgnoreCase));

	/// <summary>One page answer as the start resolves it: the field, and whether a fresh one would have to be built.</summary>
	private sealed record PageQuestion(string FieldId, string Name, bool New);
}
