using System.Text.Json;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Lornetec.HttpListener.Create.Configuration;
using Lornetec.HttpListener.Create.Extensibility;
using Lornetec.HttpListener.Create.Sources;

namespace Lornetec.HttpListener.Create.Services;

public sealed partial class TemplateOwnerTools
{
    // --- the Word template's own question stapled to the Word file, and removed ---

    public PrepareResult RemoveRegion(string id, string regionId)
    {
        RequireTemplateId(id);
        if (!File.Exists(DraftPath(id, DraftWordTemplate))) StartDraft(id);
        var raw = File.ReadAllBytes(DraftPath(id, DraftWordTemplate));
        // WordprocessingDocument.Open needs a stream that can grow when it saves edits. A
        // MemoryStream built over an existing array has a fixed size, so the bytes are copied into
        // an expandable one.
        using var stream = new MemoryStream();
        stream.Write(raw);
        try
        {
            using var document = WordprocessingDocument.Open(stream, true);
            var tag = RegionTag.Of(id, regionId);
            var part = document.MainDocumentPart?.Document?.Body?.Descendants<SdtElement>()
                .FirstOrDefault(sdt => DocumentAssembly.TagOf(sdt) == tag);
            if (part == null)
                throw new OwnerToolsRefusedException(OwnerToolsRefusedException.Kinds.NotFound, "regionNotFound",
                    $"The Word template of '{id}' has no part '{regionId}'.");
            // A table cell left without a paragraph is not valid Word: it gets an empty one.
            var holds = part.Parent as TableCell;
            // The parent is read before the removal, because a removed element no longer has one.
            part.Remove();
            if (holds != null && !holds.Elements<Paragraph>().Any())
                holds.Append(new Paragraph());
        }
        catch (Exception ex) when (ex is IOException || WordFile.Unreadable(ex))
        { throw Unreadable(); }

        // The document is disposed when the try block ends, and disposing writes the edits into
        // the stream, so ToArray here sees the region removed. A .dotx keeps a template file name,
        // so the same importer reads it again.
        return Prepare(id, stream.ToArray(), IsWordTemplateFile(raw) ? "template.dotx" : DraftWordTemplate,
            null, null, null);
    }

    // --- the one question the Word template's edits don't ask ---

    public DraftSaved NotAQuestion(string id, string fieldId)
    {
        RequireTemplateId(id);
        var form = ReadDraftForm(id);
        if (form == null || !File.Exists(DraftPath(id, DraftWordTemplate)))
            throw new OwnerToolsRefusedException(OwnerToolsRefusedException.Kinds.NotFound, "draftNotFound",
                $"There is no draft of '{id}'.");
        var field = form.Fields.FirstOrDefault(candidate => candidate.Id == fieldId);
        if (field == null)
            throw new OwnerToolsRefusedException(OwnerToolsRefusedException.Kinds.NotFound, "fieldNotFound",
                $"The draft of '{id}' asks no question '{fieldId}'.");
        // This refusal comes before either file is touched, so a refused call leaves the draft as
        // it was.
        if (TemplateLogicRules.UsedByLogic(form).Contains(fieldId))
            throw new OwnerToolsRefusedException(OwnerToolsRefusedException.Kinds.Unprocessable, "questionInRules",
                $"A rule reads \"{field.Label}\": take it out of the rule first.");
        // The slots filled from the question's answer go with it: a slot left
        // pointing at a question that is gone names one nothing in the template asks.
        var slots = form.Slots.Where(slot => slot.Value.Field == fieldId).Select(slot => slot.Key)
            .ToHashSet(StringComparer.Ordinal);

        using var stream = new MemoryStream();
        stream.Write(File.ReadAllBytes(DraftPath(id, DraftWordTemplate)));
        // Each control of those slots leaves the Word template: content filled in
        // stays where it stood, while a control still showing its placeholder keeps
        // only its bookmarks.
        try
        {
            using var document = WordprocessingDocument.Open(stream, true);
            // Both sequences are copied to lists, because controls are removed and content is
            // moved while they are walked.
            foreach (var story in TemplateSlots.Stories(document).ToList())
            foreach (var sdt in story.Descendants<SdtElement>()
                .Where(sdt => SlotTag.Parse(DocumentAssembly.TagOf(sdt)) is { } slot &&
                              slot.Item1 == id && slots.Contains(slot.Item2))
                .ToList())
            {
                var shown = sdt.SdtProperties?.GetFirstChild<ShowingPlaceholder>() != null;
                var content = sdt.ChildElements.FirstOrDefault(child => child.LocalName == "sdtContent");
                foreach (var child in (content?.ChildElements.ToList() ?? new List<OpenXmlElement>())
                    .Where(child => !shown ||
                        child is BookmarkStart or BookmarkEnd))
                {
                    // The child must be detached first, because the SDK refuses to insert an
                    // element that still has a parent.
                    child.Remove();
                    sdt.InsertBeforeSelf(child);
                }
                sdt.Remove();
            }
        }
        catch (Exception ex) when (ex is IOException || WordFile.Unreadable(ex))
        { throw Unreadable(); }
        // The same order holds here: the edited bytes only exist once the document is disposed at
        // the end of the try block.
        AtomicFile.WriteAllBytes(DraftPath(id, DraftWordTemplate), stream.ToArray());

        // Its own slots too: left behind, a slot still named for the question
        // names one the template no longer asks.
        var trimmed = form with
        {
            Fields = [.. form.Fields.Where(candidate => candidate.Id != fieldId)],
            Slots = form.Slots.Where(slot => !slots.Contains(slot.Key))
                .ToDictionary(slot => slot.Key, slot => slot.Value, StringComparer.Ordinal)
        };
        // The requirements are read back from the file just written, so they match the slots that
        // are left.
        var requires = TemplateRequirements.OfFile(DraftPath(id, DraftWordTemplate));
        var completed = WithRequirements(trimmed, requires);
        AtomicFile.WriteAllText(DraftPath(id, DraftForm), JsonSerializer.Serialize(completed, Form));
        DraftChanged(id, false);
        ShareDraft(id);
        return new DraftSaved
        {
            Form = completed, Problem = Check(id, completed),
            Companions = [.. completed.Companions.Select(declared =>
                Lornetec.HttpListener.Create.Services.Companions.Check(_templates, completed, declared))],
            BindingProblems = Bindings.NewProblems(completed, LatestVersion(id))
        };
    }

    PrepareResult Prepare(
        string id, byte[] docx, string fileName, string? importerId, string? kind,
        Func<string, byte[]>? siblings, bool layered = false,
        IReadOnlyList<NewQuestion>? newQuestions = null)
    {
        RequireTemplateId(id);
        // A name given that nothing answers ("abc") is not a Word template and
        // must not be read as one: an unknown NAME is a missing declaration.
        if (!string.IsNullOrEmpty(importerId) &&
            _importers.Importers.All(known => known.Id != importerId))
            throw new OwnerToolsRefusedException(OwnerToolsRefusedException.Kinds.Invalid, "importerUnknown",
                $"Create has no importer '{importerId}'.");
        // Only the first bytes go to detection, and Math.Min keeps a short file in range: a 3-byte
        // file passes 3 bytes, not 8.
        var importer = _importers.For(fileName ?? string.Empty, docx.AsSpan(0, Math.Min(docx.Length, 8)),
                           string.IsNullOrEmpty(importerId) ? null : importerId) ??
                       throw Unreadable();
        var latest = LatestVersion(id);
        // The draft's own form first, then the latest version; a new template of
        // the given kind when there is neither.
        var existing = ReadDraftForm(id) ?? latest ?? (string.IsNullOrWhiteSpace(kind) ? null : new Template
        {
            Id = id, Name = id, Version = 0, Kind = kind.Trim()
        });
        var aids = DraftingAids.Load(_systems.DraftingAidsPath);
        var context = new ImportContext
        {
            TemplateId = id, Previous = latest,
            FileName = fileName ?? string.Empty,
            Siblings = siblings,
            Placeholders = aids.Placeholders
        };
        PreparedWordTemplate prepared;
        ImportResult imported;
        List<string> undeclared;
        try
        {
            imported = layered
                ? LayeredImport.Import(importer, docx, context, _importers.Importers)
                : importer.Import(new MemoryStream(docx, false), context);
            // Nothing has been written yet at this point, so refusing a file with tracked changes
            // leaves the existing draft unchanged.
            if (HasTrackedChanges(imported.Docx))
                throw new OwnerToolsRefusedException(OwnerToolsRefusedException.Kinds.Unprocessable, "trackedChanges",
                    TrackedChanges);
            // What the import found joins what the template already records.
            existing = WithImportedQuestions(existing, imported.Form, id);

            prepared = TemplateAuthoring.Prepare(id, imported.Docx, latest,
                [.. existing?.Fields.Select(field => field.Id) ?? []],
                aids, existing);
        }
        catch (Exception ex) when (ex is IOException || WordFile.Unreadable(ex))
        { throw Unreadable(); }

        // The questions Create asked for are declared as what they are, so what
        // is left 'undeclared' is genuinely unexplained.
        var declared = NewQuestion.Declared(newQuestions, prepared.UndeclaredFields, existing);
        if (declared.Count > 0)
        {
            // With no form and no kind, the declared questions start a bare template that has no
            // Kind.
            existing = (existing ?? new Template { Id = id, Name = id, Version = 0 }) with
            {
                Fields = [.. existing?.Fields ?? [], .. declared]
            };
        }
        undeclared = prepared.UndeclaredFields
            .Where(field => declared.All(question => question.Id != field)).ToList();

        Directory.CreateDirectory(DraftFolder(id));
        AtomicFile.WriteAllBytes(DraftPath(id, DraftWordTemplate), prepared.Docx);
        // Slots, guidance and regions are replaced by what this Word file holds, not merged. An
        // empty Terms list is stored as null.
        var kept = (existing ?? new Template { Id = id, Name = id, Version = 0 }) with
        {
            Id = id,
            Slots = prepared.Slots,
            Guidance = prepared.Guidance,
            Regions = prepared.Regions,
            Terms = prepared.Terms is { Count: > 0 } ? prepared.Terms : null
        };
        var completed = WithRequirements(kept, TemplateRequirements.Of(prepared.Docx));
        AtomicFile.WriteAllText(DraftPath(id, DraftForm), JsonSerializer.Serialize(completed, Form));
        DraftChanged(id, false);
        ShareDraft(id);

        var found = new PrepareResult
        {
            Controls = prepared.Controls,
            Slots = prepared.Slots,
            UndeclaredFields = undeclared,
            Form = completed,
            Importer = importer.Id,
            Notes = [.. imported.Notes, .. prepared.Notes],
            Guidance = prepared.Guidance,
            Regions = prepared.Regions,
            Styles = WordStyles.Read(prepared.Docx)
        };
        return found;
    }

    /// <summary>
    /// The form with what its Word template requires, and with those requirements
    /// added to the ones it already recorded (<see cref="TemplateRequirements.Added"/>).
    /// </summary>
    static Template WithRequirements(Template form, IReadOnlyList<string> requires) =>
        form with { Requires = requires, AlsoRequires = TemplateRequirements.Added(form.AlsoRequires, requires) };

    static bool HasTrackedChanges(byte[] docx)
    {
        using var document = WordprocessingDocument.Open(new MemoryStream(docx, false), false, WordFile.Settings);
        return TemplateSlots.Stories(document)
            .Any(story => story.Descendants().Any(IsRevision));
    }

    /// <summary>
    /// Only WordprocessingML elements count, so an element with the same local name in another
    /// namespace is not taken for a revision.
    /// </summary>
    static bool IsRevision(OpenXmlElement element) =>
        element.NamespaceUri == "http://schemas.openxmlformats.org/wordprocessingml/2006/main" &&
        Revisions.Contains(element.LocalName);

    static OwnerToolsRefusedException Unreadable() => new(OwnerToolsRefusedException.Kinds.Unprocessable,
        "invalidDocument", "That Word file could not be read. Save it as a .docx and try again.");

    /// <summary>
    /// The form found beside an imported file, onto a template taken any other
    /// way: what is there stays (its drafting record, any questions already
    /// asked), and a question or region the import found too is added.
    /// </summary>
    static Template? WithImportedQuestions(Template? form, Template? imported, string id)
    {
        if (imported == null) return form;
        // With nothing recorded yet, the imported form is taken whole, only given this template's
        // id.
        if (form == null) return imported with { Id = id };
        var asked = form.Fields.Select(field => field.Id).ToHashSet(StringComparer.Ordinal);
        // A file that named no regions keeps those already there.
        var regions = imported.Regions.Count == 0 ? form.Regions :
            form.Regions.Concat(imported.Regions.Where(region => !form.Regions.ContainsKey(region.Key)))
                .ToDictionary(region => region.Key, region => region.Value, StringComparer.Ordinal);
        return form with { Regions = regions,
            Fields = [.. form.Fields, .. imported.Fields.Where(field => !asked.Contains(field.Id))] };
    }

    // --- the Word template on its own ---

    public WordTemplateFile WordTemplate(string id)
    {
        RequireTemplateId(id);
        // A draft's Word template is preferred over the latest version's.
        var path = File.Exists(DraftPath(id, DraftWordTemplate)) ? DraftPath(id, DraftWordTemplate)
            : LatestVersion(id)?.WordTemplatePath;
        if (path == null || !File.Exists(path))
            throw new OwnerToolsRefusedException(OwnerToolsRefusedException.Kinds.NotFound, "templateNotFound",
                "There is no Word template of '" + id + "' on this computer.");
        var name = ReadDraftForm(id)?.Name ?? LatestVersion(id)?.Name ?? id;
        var bytes = File.ReadAllBytes(path);
        return new WordTemplateFile
        {
            FileName = name + (IsWordTemplateFile(bytes) ? ".dotx" : ".docx"),
            DocxBase64 = Convert.ToBase64String(bytes)
        };
    }

    /// <summary>
    /// A copy of the Word template in a temporary folder of its own, set to open
    /// the pane on the given channel, and remembered as the copy handed out for
    /// the draft's Word template.
    /// </summary>
    public string WordTemplateCopy(string id, string channel)
    {
        var template = WordTemplate(id);
        var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "Lornetec Create",
            Guid.NewGuid().ToString("N")[..8])).FullName;
        // Characters not allowed in a file name are dropped: a name "A/B.dotx" becomes "AB.dotx".
        var file = Path.Combine(folder, string.Concat(template.FileName.Split(Path.GetInvalidFileNameChars())));
        File.WriteAllBytes(file, PaneAutoOpen.Add(Convert.FromBase64String(template.DocxBase64), channel));
        // Keyed by the draft's path, so a newer copy replaces the one recorded before it.
        OpenInWord[DraftPath(id, DraftWordTemplate)] = file;
        return file;
    }

    /// <summary>
    /// The given document, saved in a temporary folder of its own under the
    /// template's name with " (test)" added.
    /// </summary>
    public string TestCopy(string id, string docxBase64)
    {
        var template = WordTemplate(id);
        // The test copy is always .docx, even for a template: "Contract.dotx" gives "Contract
        // (test).docx".
        var name = Path.GetFileNameWithoutExtension(template.FileName) + " (test).docx";
        var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "Lornetec Create",
            Guid.NewGuid().ToString("N")[..8])).FullName;
        var file = Path.Combine(folder, string.Concat(name.Split(Path.GetInvalidFileNameChars())));
        File.WriteAllBytes(file, Convert.FromBase64String(docxBase64));
        return file;
    }

}
