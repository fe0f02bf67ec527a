using System.Collections.Concurrent;
using System.Text.Json;
using Lornetec.HttpListener.Create.Configuration;
using Lornetec.HttpListener.Create.Controllers;
using Lornetec.HttpListener.Create.Extensibility;
using Lornetec.HttpListener.Create.Sources;

namespace Lornetec.HttpListener.Create.Services;

public sealed partial class TemplateOwnerTools
{
    /// <summary>
    /// Returns null when there is no stored draft of this id.
    /// </summary>
    public Template? Draft(string id) => ReadDraftForm(id);

    /// Write a changed question's label onto the draft.
    public DraftSaved RenameQuestion(string id, string fieldId, string label)
    {
        // The id is checked before any draft path is built from it.
        RequireTemplateId(id);
        if (string.IsNullOrWhiteSpace(label))
        {
            throw new OwnerToolsRefusedException(OwnerToolsRefusedException.Kinds.Invalid, "invalidLabel", "Give the question a name with letters in it.");
        }
        var form = ReadDraftForm(id);
        if (form is null)
        {
            throw new OwnerToolsRefusedException(OwnerToolsRefusedException.Kinds.NotFound, "draftNotFound", $@"There is no draft of '{id}'.");
        }
        // Refuses before any write, so an unknown field leaves the stored draft as it was.
        if (form.Fields.All(field => field.Id != fieldId))
        {
            throw new OwnerToolsRefusedException(OwnerToolsRefusedException.Kinds.NotFound, "fieldNotFound", $"The draft of '{id}' asks no question '{fieldId}'.");
        }
        // Through the same serialized model SaveDraft reads, so every other property survives untouched.
        var node = System.Text.Json.Nodes.JsonNode.Parse(JsonSerializer.Serialize(form, Form))!;
        // Every field carrying this id is relabelled, not only the first.
        foreach (var candidate in node["fields"]!.AsArray())
        {
            if (candidate!["id"]!.GetValue<string>() == fieldId)
            {
                // The label is stored trimmed. A label of only spaces was refused above, so it
                // never ends up empty.
                candidate["label"] = label.Trim();
            }
        }
        return SaveDraft(id, JsonSerializer.Deserialize<Template>(node, Form)!);
    }

    /// The draft form as the lawyer edited it. Slots, regions and terms the stored draft has keep their stored
    /// values unless the form carries its own.
    public DraftSaved SaveDraft(string id, Template form)
    {
        RequireTemplateId(id);
        var existingForm = ReadDraftForm(id);
        // Only keys the stored draft already has are kept. A key that only the form carries is
        // dropped, and with no stored draft the slots and regions come out empty.
        var slots = (existingForm?.Slots ?? new Dictionary<string, TemplateSlotDefinition>()).ToDictionary(
            slot => slot.Key, slot => form.Slots?.GetValueOrDefault(slot.Key) ?? slot.Value, StringComparer.Ordinal);
        var regions = (existingForm?.Regions ?? new Dictionary<string, TemplateRegion>()).ToDictionary(
            region => region.Key, region => form.Regions?.GetValueOrDefault(region.Key) ?? region.Value, StringComparer.Ordinal);
        // Terms stay null unless the stored draft has at least one. A form's terms alone are never
        // saved.
        var terms = existingForm?.Terms is { Count: > 0 } existingTerms
            ? existingTerms.ToDictionary(
                term => term.Key,
                term => form.Terms?.GetValueOrDefault(term.Key) ?? term.Value,
                StringComparer.Ordinal)
            : null;
        // The requirements of the stored draft's document, else the latest version's — never the form's own.
        var requires = File.Exists(DraftPath(id, DraftWordTemplate))
            ? TemplateRequirements.OfFile(DraftPath(id, DraftWordTemplate))
            : LatestVersion(id)?.Requires ?? [];
        // The id always comes from the caller, whatever id the form carries.
        var draft = WithRequirements(form with { Id = id, Slots = slots, Regions = regions, Terms = terms }, requires);
        Directory.CreateDirectory(DraftFolder(id));
        // The form is written before DraftChanged and ShareDraft run, so both see the saved draft.
        AtomicFile.WriteAllText(DraftPath(id, DraftForm), JsonSerializer.Serialize(draft, Form));
        DraftChanged(id, now: false);
        ShareDraft(id);
        var saved = new DraftSaved
        {
            Form = draft,
            Problem = Check(id, draft),
            Companions = [.. draft.Companions.Select(declared => Companions.Check(_templates, draft, declared))],
            BindingProblems = Bindings.NewProblems(draft, LatestVersion(id)),
        };
        return saved;
    }

    /// Start the stored draft from the latest published version.
    public DraftSaved StartDraft(string id)
    {
        RequireTemplateId(id);
        // An existing draft is saved again rather than replaced. This re-derives its requirements
        // and checks.
        if (ReadDraftForm(id) is { } existing)
        {
            return SaveDraft(id, existing);
        }
        var latest = LatestVersion(id);
        if (latest is null || !File.Exists(latest.WordTemplatePath))
        {
            throw new OwnerToolsRefusedException(OwnerToolsRefusedException.Kinds.NotFound, "templateNotFound", $"There is no published version of '{id}' on this computer to start a draft from.");
        }
        Directory.CreateDirectory(DraftFolder(id));
        // The Word document is copied before SaveDraft runs, so SaveDraft reads its requirements
        // from the draft's own copy.
        AtomicFile.WriteAllBytes(DraftPath(id, DraftWordTemplate), File.ReadAllBytes(latest.WordTemplatePath));
        AtomicFile.WriteAllText(
            DraftPath(id, DraftForm),
            JsonSerializer.Serialize(latest with { Id = id, MustUpdate = null, Published = null }, Form));
        return SaveDraft(id, ReadDraftForm(id)!);
    }

    /// Generates the draft — or the published version, when there is no draft yet — with the given answers.
    public DraftTestResult Test(string id, IReadOnlyList<AnswerDto> answers)
    {
        // Testing the draft repaints its page one; the layout test below does not.
        var result = Tried(id, answers, drawPageOne: true);
        return new DraftTestResult
        {
            DocxBase64 = Convert.ToBase64String(result.Docx),
            Slots = [.. result.Slots.Select(slot => new DraftTestSlot
            {
                SlotId = slot.SlotId,
                FieldId = slot.FieldId,
                Text = slot.Text,
            })],
        };
    }

    /// The layout of the document generated from the given answers, with what the answers left out of it.
    public Task<DraftLayoutResult> TestLayoutAsync(string id, IReadOnlyList<AnswerDto> answers, CancellationToken cancellationToken)
    {
        var result = Tried(id, answers, drawPageOne: false);
        // Tried runs before any await, so a refusal is thrown to the caller rather than put in the
        // returned task.
        return DraftLayout.OfAsync(result.Docx, cancellationToken, false, null, DraftLayout.LeftOutOf(result.Assembly, TriedForm(id)));
    }

    private Template? TriedForm(string id) => ReadDraftForm(id) ?? LatestVersion(id);

    /// Thumbnails of the first pages of the draft's document — else the latest published version's —
    /// at most <see cref="MaxPagesDrawn" />.
    public async Task<DraftPages?> DraftPagesAsync(string id, int count, CancellationToken cancellationToken)
    {
        // Any count is pulled into 1..MaxPagesDrawn, so 0 or a negative count draws one page.
        count = Math.Clamp(count, 1, MaxPagesDrawn);
        if (PreviewDocument(id, cancellationToken) is not ({ } key, { } get))
        {
            return null;
        }
        // The page count is part of the key: three pages and five pages of the same document are
        // cached apart. For example, "<scope>abc:3".
        var pages = $"{key}:{count}";
        if (DrawnPagesCache.TryGetValue(pages, out var hit))
        {
            return hit.Item2;
        }
        // A missing document is rendered as an empty byte array.
        var document = await get().ConfigureAwait(false) ?? [];
        var rendered = await DocxLayoutThumbnailRenderer.PagesAsync(document, count, 1600, cancellationToken).ConfigureAwait(false);
        var images = new List<string>();
        images.AddRange(rendered.Pages.Select(Convert.ToBase64String));
        var result = new DraftPages([.. images], rendered.Total);
        Keep(DrawnPagesCache, pages, result);
        return result;
    }

    /// The layout of the draft's document, else the latest published version's. With <paramref name="raw" />, the
    /// layout is of the working copy on disk rather than the document the preview builds
    /// (see <see cref="DraftLayout.OfAsync" />).
    public async Task<DraftLayoutResult?> DraftLayoutAsync(string id, CancellationToken cancellationToken, bool raw = false)
    {
        if (PreviewDocument(id, cancellationToken) is not ({ } key, { } get))
        {
            return null;
        }
        byte[]? working = raw ? WordTemplateBytes(id) : null;
        // A raw layout is keyed by the content of the working copy. A preview layout is keyed by
        // the preview scope and stamp.
        var cacheKey = raw ? working is null ? null : $"{id}:raw:{DraftLayout.SourceOf(working)}" : key;
        if (cacheKey is null)
        {
            return null;
        }
        // A cached layout is reused only while DraftLayout.Painting still holds for its layout id.
        // Otherwise it is laid out again.
        if (LaidOutCache.TryGetValue(cacheKey, out var hit) && DraftLayout.Painting(hit.Item2.LayoutId))
        {
            return hit.Item2;
        }
        var bytes = working ?? await get().ConfigureAwait(false);
        if (bytes is null)
        {
            return null;
        }
        var result = await DraftLayout.OfAsync(bytes, cancellationToken, raw).ConfigureAwait(false);
        Keep(LaidOutCache, cacheKey, result);
        return result;
    }

    /// The layout of a published version's document.
    public async Task<DraftLayoutResult?> VersionLayoutAsync(string id, int version, CancellationToken cancellationToken)
    {
        var path = Version(id, version).WordTemplatePath;
        if (!File.Exists(path))
        {
            return null;
        }
        // This key does not start with a preview scope, so ForgetPreviews leaves published
        // versions' layouts cached.
        var key = $"{id}:v{version}";
        if (LaidOutCache.TryGetValue(key, out var hit) && DraftLayout.Painting(hit.Item2.LayoutId))
        {
            return hit.Item2;
        }
        var result = await DraftLayout.OfAsync(
            await File.ReadAllBytesAsync(path, cancellationToken).ConfigureAwait(false), cancellationToken, words: false).ConfigureAwait(false);
        Keep(LaidOutCache, key, result);
        return result;
    }

    /// The draft's working copy as it stands on disk, else the latest published version's document. Never
    /// marked up: this is the document as the lawyer wrote it.
    private byte[]? WordTemplateBytes(string id)
    {
        // The working copy counts only while the draft has a hash and the file exists.
        var path = DraftHash(id) is not null && File.Exists(DraftPath(id, DraftWordTemplate))
            ? DraftPath(id, DraftWordTemplate)
            : LatestVersion(id)?.WordTemplatePath;
        return path is not null && File.Exists(path) ? File.ReadAllBytes(path) : null;
    }

    /// Keep a fresh result under its key, dropping all but the eight newest entries of the cache.
    private static void Keep<T>(ConcurrentDictionary<string, (DateTime At, T Value)> cache, string key, T value)
    {
        // Entries are ranked by when they were kept. Keeping a ninth entry drops the oldest, so at
        // most eight remain.
        cache[key] = (DateTime.UtcNow, value);
        foreach (var stale in cache
            .OrderByDescending(each => each.Value.At)
            .Skip(8)
            .Select(each => each.Key)
            .ToList())
        {
            cache.TryRemove(stale, out _);
        }
    }

    /// The document the reader is checking — the draft's newest, else the latest published version — and the scope
    /// its cached results live under, with a stamp of its exact content; null when there is neither. The scope
    /// leads with the draft's own path, so dropping a subject's results in one place is a prefix away, whatever
    /// was asked of each.
    private (string Key, Func<Task<byte[]?>> Get)? PreviewDocument(string id, CancellationToken cancellationToken)
    {
        RequireTemplateId(id);
        var hash = DraftHash(id);
        // The latest version is looked up only when there is no draft.
        Template? latest = hash is null ? LatestVersion(id) : null;
        if (hash is null && (latest?.WordTemplatePath is not { } path || !File.Exists(path)))
        {
            return null;
        }
        return (
            PreviewScope(id) + (hash ?? $"v{latest!.Version}"),
            async () => hash is not null
                ? await DraftDocumentAsync(id, hash, cancellationToken).ConfigureAwait(false)
                : await ThumbnailDocumentAsync(_systems.Publisher is { IsAvailable: true } publisher ? publisher : null, latest!, await File.ReadAllBytesAsync(latest!.WordTemplatePath, cancellationToken).ConfigureAwait(false), cancellationToken).ConfigureAwait(false));
    }

    /// <summary>
    /// The trailing bar means one draft's scope cannot be a prefix of another's whose folder path
    /// merely extends it.
    /// </summary>
    private string PreviewScope(string id) => $"{DraftFolder(id)}|";

    /// Drops every cache entry — rendered pages and laid-out paragraphs — of one draft, whatever the scope it was
    /// asked under.
    private void ForgetPreviews(string id)
    {
        var scope = PreviewScope(id);
        foreach (var key in DrawnPagesCache.Keys.Where(key => key.StartsWith(scope, StringComparison.Ordinal)))
        {
            DrawnPagesCache.TryRemove(key, out _);
        }
        foreach (var key in LaidOutCache.Keys.Where(key => key.StartsWith(scope, StringComparison.Ordinal)))
        {
            LaidOutCache.TryRemove(key, out _);
        }
    }

    /// The styles the draft's document carries — the draft's own working copy, or the latest published version's. Empty when
    /// there is no Word document to read.
    public IReadOnlyList<WordStyle> WordStylesOf(string id)
    {
        RequireTemplateId(id);
        var path = File.Exists(DraftPath(id, DraftWordTemplate)) ? DraftPath(id, DraftWordTemplate) : LatestVersion(id)?.WordTemplatePath;
        return path is not null && File.Exists(path) ? WordStyles.Read(File.ReadAllBytes(path)) : [];
    }

    /// The contexts of the document's slots — read from the draft's working copy when there is one, else from the
    /// latest published version; empty when there is no Word document to read.
    public IReadOnlyDictionary<string, string> SlotContextsOf(string id)
    {
        RequireTemplateId(id);
        var path = File.Exists(DraftPath(id, DraftWordTemplate)) ? DraftPath(id, DraftWordTemplate) : LatestVersion(id)?.WordTemplatePath;
        return path is not null && File.Exists(path)
            ? SlotContexts.Read(File.ReadAllBytes(path), id)
            : new Dictionary<string, string>();
    }

    /// Whether bytes are the body of a Word document.
    private static bool IsWordTemplateFile(byte[] bytes)
    {
        try
        {
            using var document = DocumentFormat.OpenXml.Packaging.WordprocessingDocument.Open(new MemoryStream(bytes), false, WordFile.Settings);
            // A Word template package, as opposed to a document, also gives false.
            return document.DocumentType == DocumentFormat.OpenXml.WordprocessingDocumentType.Document;
        }
        catch (Exception exception) when (WordFile.Unreadable(exception))
        {
            return false;
        }
    }

    private GeneratedDocument Tried(string id, IReadOnlyList<AnswerDto> answers, bool drawPageOne)
    {
        RequireTemplateId(id);
        Template template;
        // The draft is used only when both its form and its Word document exist. Otherwise the
        // latest version is tested.
        if (ReadDraftForm(id) is { } form && File.Exists(DraftPath(id, DraftWordTemplate)))
        {
            // An invalid draft is refused, not generated.
            if (Check(id, form) is { } problem)
            {
                throw new OwnerToolsRefusedException(OwnerToolsRefusedException.Kinds.Unprocessable, "draftInvalid", problem);
            }
            // The draft as it would be published: in its own folder, at the version after the latest.
            template = form with { Directory = DraftFolder(id), Version = (LatestVersion(id)?.Version ?? 0) + 1 };
            if (drawPageOne)
            {
                DraftChanged(id, now: true);
            }
        }
        else if (LatestVersion(id) is { } latest)
        {
            // Nothing drafted: the latest version, tested the same way.
            template = latest;
        }
        else
        {
            throw new OwnerToolsRefusedException(OwnerToolsRefusedException.Kinds.NotFound, "draftNotFound", $"There is no draft or published version of '{id}' to test.");
        }
        // A field answered more than once takes its last answer.
        var values = answers
            .GroupBy(answer => answer.FieldId)
            .ToDictionary(group => group.Key, group => group.Last().Value);
        return DocumentGenerator.Generate(template, values, "draft-test",
            _clock.GetLocalNow(), null, null,
            new LogicSources(_templates), null, null, "all", null);
    }

    /// The draft that publishing it would publish (TemplatePublishing.NextVersion): its version, its purpose facts, its hashes.
    /// Nothing is written: publishing may yet be refused over the source or the name, and a refused publication changes nothing.
    private Template NextFromDraft(string id, string? mustUpdate, string? notes, string? by)
    {
        if (ReadDraftForm(id) is not { } draft || !File.Exists(DraftPath(id, DraftWordTemplate)))
        {
            throw new OwnerToolsRefusedException(OwnerToolsRefusedException.Kinds.NotFound, "draftNotFound", $@"There is no draft of '{id}' to publish.");
        }
        // The checks run in this order, and only the first refusal is reported.
        var refusal = MissingClauses(draft)
            ?? ClauseForm.MappingProblem(draft, _templates)
            ?? BindingCatalogue.Refusal(Bindings.NewProblems(draft, LatestVersion(id)));
        if (refusal is not null)
        {
            throw new OwnerToolsRefusedException(OwnerToolsRefusedException.Kinds.Unprocessable, "publishRefused", refusal);
        }
        var next = TemplatePublishing.NextVersion(draft, draft.Slots, LatestVersion(id));
        // A blank but non-null reason still reaches the checks below. A template is refused before
        // the reason is looked at.
        if (mustUpdate is not null)
        {
            if (!next.IsClause)
            {
                throw new OwnerToolsRefusedException(OwnerToolsRefusedException.Kinds.Invalid, "mustUpdateNotClause", "Only a clause can be marked must update: a template's documents take its new version when their answers are updated, as they can.");
            }
            if (string.IsNullOrWhiteSpace(mustUpdate))
            {
                throw new OwnerToolsRefusedException(OwnerToolsRefusedException.Kinds.Invalid, "mustUpdateReason", "Say why the clause must be updated: lawyers see the reason on every document holding an older version.");
            }
            // The check is on the computed next version, so it refuses when nothing is published
            // yet.
            if (next.Version == 1)
            {
                throw new OwnerToolsRefusedException(OwnerToolsRefusedException.Kinds.Invalid, "mustUpdateFirstVersion", "A clause's first version has no older version to replace.");
            }
            next = next with { MustUpdate = new TemplateMustUpdate { Reason = mustUpdate.Trim() } };
        }
        // Who and when are the moment of publishing's, and notes travel with them.
        return next with
        {
            Published = new TemplatePublished
            {
                At = _clock.GetLocalNow(),
                By = string.IsNullOrWhiteSpace(by) ? null : by.Trim(),
                Notes = string.IsNullOrWhiteSpace(notes) ? null : notes.Trim(),
            },
        };
    }

    /// Retires a template from the library, optionally naming the template that replaces it.
    public async Task RetireAsync(string id, CancellationToken cancellationToken, string? supersededBy = null)
    {
        // The four-eyes refusal comes before any check of the library or the template.
        RefuseUnderFourEyes();
        var publisher = Publisher("This computer has no template library to change.");
        var current = Retirable(id, ref supersededBy);
        await TemplatePublishing.RetireAsync(publisher, current, cancellationToken, supersededBy).ConfigureAwait(false);
        // Logged only after the library has accepted the retirement.
        Logged("retired", current.Kind, id, current.Version, null);
        // The after-publish refresh runs before the local template list is reloaded.
        if (_systems.AfterPublish is { } refresh)
        {
            await refresh(cancellationToken).ConfigureAwait(false);
        }
        _templates.Refresh();
    }

    /// The offered template that may be retired, with its successor checked — a blank successor becomes none.
    private Template Retirable(string id, ref string? supersededBy)
    {
        var current = _templates.Find(id);
        if (current is null)
        {
            throw new OwnerToolsRefusedException(OwnerToolsRefusedException.Kinds.NotFound, "templateNotFound", $"'{id}' is not offered, so there is nothing to retire.");
        }
        // Refused while ClausePositions reports a problem with retiring this id.
        if (ClausePositions.RetireProblem(_templates, id) is { } problem)
        {
            throw new OwnerToolsRefusedException(OwnerToolsRefusedException.Kinds.Conflict, "positionsOffered", problem);
        }
        if (string.IsNullOrWhiteSpace(supersededBy))
        {
            // A blank successor is written back through the ref as null, so the caller retires
            // without one.
            supersededBy = null;
        }
        else
        {
            if (supersededBy == id)
            {
                throw new OwnerToolsRefusedException(OwnerToolsRefusedException.Kinds.Invalid, "successorInvalid", "A template cannot replace itself.");
            }
            var successor = _templates.Find(supersededBy);
            if (successor is null)
            {
                throw new OwnerToolsRefusedException(OwnerToolsRefusedException.Kinds.Invalid, "successorInvalid", $"'{supersededBy}' is not offered, so it cannot replace '{id}'. Publish it first.");
            }
            // A successor must be of the same kind: a clause for a clause, a template for a
            // template.
            if (successor.IsClause != current.IsClause)
            {
                throw new OwnerToolsRefusedException(OwnerToolsRefusedException.Kinds.Invalid, "successorInvalid", current.IsClause ? "A clause is replaced by another clause." : "A template is replaced by another template, not a clause.");
            }
        }
        return current;
    }

    /// The library publisher, refused with the given message when there is none available.
    private ILibraryPublisher Publisher(string none)
    {
        var publisher = _systems.Publisher;
        if (publisher is null || !publisher.IsAvailable)
        {
            throw new OwnerToolsRefusedException(OwnerToolsRefusedException.Kinds.Conflict, "noLibrary", none);
        }
        return publisher;
    }

    /// <summary>
    /// Every public entry point calls this before using the id in a path.
    /// </summary>
    private static void RequireTemplateId(string id)
    {
        if (!TemplateId.IsValid(id))
        {
            throw new OwnerToolsRefusedException(OwnerToolsRefusedException.Kinds.Invalid, "templateIdInvalid", "A template id is lower-case letters, digits and hyphens, starting with a letter or digit, and not a name Windows keeps for a device.");
        }
    }
}
