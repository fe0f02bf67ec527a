using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Lornetec.HttpListener.Create.Configuration;

namespace Lornetec.HttpListener.Create.Services;

/// <summary>
/// A draft, assembled but not saved: the template's copy of the document opened for writing, its asked answers,
/// the regions laid out, and what each of its document slots prints. Download saves what it holds
/// (<see cref="Save"/>); preview renders it; fixture capture reads <see cref="Answers"/> as the expected answers.
/// </summary>
public sealed class AssembledDocument : IDisposable
{
    /// <summary>
    /// This stream holds the document's bytes and is owned by this instance until Dispose.
    /// </summary>
    private readonly MemoryStream _stream;

    private AssembledDocument(
        MemoryStream stream,
        WordprocessingDocument document,
        Template template,
        Dictionary<string, string> answers,
        LaidRegions assembly,
        IReadOnlyList<RenderedSlot> slots)
    {
        _stream = stream;
        Document = document;
        Template = template;
        Answers = answers;
        Assembly = assembly;
        Slots = slots;
    }

    public WordprocessingDocument Document { get; }

    /// <summary>The template <see cref="Document"/> was assembled from: the effective form
    /// <see cref="ClauseForm.Effective"/> gives, which may differ from the template passed in.</summary>
    public Template Template { get; }

    public Dictionary<string, string> Answers { get; }

    public LaidRegions Assembly { get; }

    /// <summary>
    /// What each slot prints — one per slot, by <see cref="RenderedSlot.SlotId"/>.
    /// </summary>
    public IReadOnlyList<RenderedSlot> Slots { get; }

    /// <summary>
    /// Open a copy of a template's document for writing, lay out its regions and clauses, and fill every slot with
    /// its answer — or, for a required field left unanswered, with a placeholder. Shared by filling and preview; the
    /// caller disposes it, or saves it.
    /// </summary>
    public static AssembledDocument Open(
        Template template,
        IReadOnlyDictionary<string, string> answers,
        LogicSources sources,
        Template? host = null)
    {
        Template effective = ClauseForm.Effective(template, sources.Library);
        // Saved list answers are restored to answer shape before deciding what was asked.
        Dictionary<string, string> asked = Conditions.Asked(effective, WithKeys(effective, answers));

        // Computed answers are derived, never posted: drop whatever was posted, and let the calculations write them.
        foreach (TemplateField computed in effective.Fields.Where(field => field.Compute is not null))
            asked.Remove(computed.Id);

        // An explicit host wins. Otherwise a plain document is its own host, and a clause opened
        // alone has none.
        Template? clauseHost = host ?? (effective.IsClause ? null : effective);
        // The host's clause answers only feed the calculations. Answers keeps just the asked
        // answers, without those or the computed values.
        IReadOnlyDictionary<string, string> calculated = Calculations.Apply(effective, WithClauseAnswers(asked, clauseHost));

        // The template file is copied into memory and closed, so edits go only to the copy.
        MemoryStream stream = new();
        using (FileStream input = File.OpenRead(template.WordTemplatePath))
            input.CopyTo(stream);

        WordprocessingDocument document = WordprocessingDocument.Open(stream, isEditable: true, WordFile.Settings);
        try
        {
            // A bodiless shell has nothing to fill.
            if (document.MainDocumentPart?.Document?.Body is null)
                DocumentGenerator.RefuseBodiless(template);

            // Whatever kind of Word file the template is, the draft is a plain document.
            if (document.DocumentType is not WordprocessingDocumentType.Document)
                document.ChangeDocumentType(WordprocessingDocumentType.Document);

            // Regions and clauses are laid out first. ClauseTemplates, which the clause terms and
            // slot keys read, only exists after that.
            LaidRegions assembly = DocumentAssembly.Apply(document, effective, calculated, sources);

            Body body = document.MainDocumentPart!.Document!.Body!;
            // Clause terms are resolved against the clause itself when it is opened alone, otherwise against the
            // clauses laid out in the document.
            ClauseTerms.Apply(body, clauseHost, clauseId => clauseId == effective.Id && effective.IsClause
                ? effective
                : assembly.ClauseTemplates.GetValueOrDefault(clauseId));

            // A clause's own document is numbered with its host's styles, or none when it has no host.
            if (effective.IsClause)
                ClauseNumbering.Apply(body, host is null ? new Dictionary<string, string>() : ClauseNumbering.StylesFor(host), document);

            if (effective.IsClause && host is not null)
                ClauseNumbering.CarryStyles(document, host, ClauseNumbering.StylesFor(host));

            // Any other document resolves its references to the clauses placed in it.
            if (!effective.IsClause)
                ClauseReferences.Apply(document, PlacedClauseNames(effective, sources),
                    clauseId => sources.Library?.Find(clauseId)?.PositionOf);

            // Every slot is rendered before any is written. The marker text is read before filling
            // replaces it, and repeated slots all get the same lines.
            List<RenderedSlot> rendered = RenderSlots(document, effective, calculated, assembly);
            FillSlots(document, effective, assembly, rendered);
            return new AssembledDocument(stream, document, effective, asked, assembly, rendered);
        }
        catch
        {
            // Until the instance is built, this method owns the document and stream and releases
            // both on failure.
            document.Dispose();
            stream.Dispose();
            throw;
        }
    }

    /// <summary>Placed clause id → its display name, for labelling conditional-clause banners in the draft.</summary>
    private static Dictionary<string, string>? PlacedClauseNames(Template template, LogicSources sources) =>
        ClauseForm.PlacedClauses(template).ToDictionary(id => id, id => sources.Library?.Find(id)?.Name ?? id, StringComparer.Ordinal);

    /// <summary>The asked answers, with the host's clause answers laid over them where it has any.</summary>
    private static IReadOnlyDictionary<string, string> WithClauseAnswers(Dictionary<string, string> asked, Template? host)
    {
        // With no host or no clause answers, the asked dictionary itself is returned.
        if (host?.ClauseAnswers is not { Count: > 0 } clauseAnswers) return asked;

        Dictionary<string, string> merged = new(asked, StringComparer.Ordinal);
        // On a shared key, the host's clause answer overrides the asked one.
        foreach ((string key, string value) in clauseAnswers)
            merged[key] = value;
        return merged;
    }

    /// <summary>
    /// A copy of the posted answers in which every answered list field carries its members in the shape the
    /// renderer reads.
    /// </summary>
    private static Dictionary<string, string> WithKeys(Template template, IReadOnlyDictionary<string, string> answers)
    {
        Dictionary<string, string> merged = new(answers, StringComparer.Ordinal);
        foreach (TemplateField list in template.Fields.Where(field => field.Type == "list"))
            // Saved answers may carry a list's members as a packed record; restore the answer shape.
            if (merged.TryGetValue(list.Id, out string? saved) && !string.IsNullOrWhiteSpace(saved))
                merged[list.Id] = ListAnswers.ToAnswer(ListAnswers.Items(saved));
        return merged;
    }

    /// <summary>
    /// The addressable slot a content control marks, or <c>null</c> when it marks none (the package is full of other
    /// content controls). The document's slots are addressed by their own names; a clause's, by the clause's id and
    /// name together, and only inside that clause's content control.
    /// </summary>
    internal static string? SlotKey(SdtElement sdt, Template template, LaidRegions assembly)
    {
        // A tag that does not parse as a slot marks no slot.
        if (SlotTag.Parse(DocumentAssembly.TagOf(sdt)) is not (var host, var name)) return null;

        if (host == template.Id)
            return template.Slots.ContainsKey(LogicPath.Split(name).Item1) ? name : null;

        // A clause's slot outside that clause's own content control is ignored.
        return assembly.ClauseTemplates.TryGetValue(host, out Template? clause) && clause.Slots.ContainsKey(name)
            && sdt.Ancestors<SdtElement>().Any(around => ClauseTag.Parse(DocumentAssembly.TagOf(around))?.Item1 == clause.Id)
                ? LogicPath.ClauseSlot(clause.Id, name) : null;
    }

    /// <summary>
    /// A draft's placeholder for a field left unanswered: its label in brackets.
    /// </summary>
    public static string DraftPlaceholder(TemplateField field)
        => $"[{field.Label}]";

    /// <summary>
    /// The lines each slot of the document prints, once per slot: a list member's number, an answer's words, a list
    /// joined inline, or the answer's own lines — sentence-cased or in capitals where the slot says so. A slot with
    /// nothing to print keeps its marker text, or, for a required field that is not computed, gets its placeholder.
    /// </summary>
    private static List<RenderedSlot> RenderSlots(
        WordprocessingDocument document,
        Template template,
        IReadOnlyDictionary<string, string> answers,
        LaidRegions assembly)
    {
        List<RenderedSlot> rendered = [];
        HashSet<string> seen = new(StringComparer.Ordinal);
        foreach (SdtElement sdt in TemplateSlots.Stories(document).SelectMany(story => story.Descendants<SdtElement>()))
        {
            // A slot that appears more than once is prepared once.
            if (SlotKey(sdt, template, assembly) is not { } key || !seen.Add(key)) continue;

            TemplateSlotDefinition slot;
            TemplateField? field;
            string isolated;
            if (LogicPath.IsClauseSlot(key))
            {
                // A clause slot's key is split at the first colon into the clause id and the slot
                // name. Its answer is taken whole, never as a list member.
                string clauseId = key[..key.IndexOf(':', StringComparison.Ordinal)];
                Template clause = assembly.ClauseTemplates[clauseId];
                slot = clause.Slots[key[(clauseId.Length + 1)..]];

                // A definition in the host wins; otherwise the clause's own applies.
                field = template.Field(slot.Field) ?? clause.Field(slot.Field);
                isolated = answers.GetValueOrDefault(slot.Field) ?? string.Empty;
            }
            else
            {
                (string slotName, string? item) = LogicPath.Split(key);
                slot = template.Slots[slotName];
                field = ListAnswers.AnyField(template, slot.Field);   // a slot may name a list's member
                isolated = ValueOf(template, answers, slot.Field, item);
            }

            // A slot printing a list member's number prints its position among the recorded members.
            IReadOnlyList<string> lines;
            if (slot.PrintsItemNumber)
                lines = [ItemNumber(answers, slot.Field, LogicPath.Split(key).Item2)];
            else
            {
                // A slot printing words prints the answer in words; where there are none it prints as any other.
                string? date = slot.PrintsWords ? NumberWords.Of(field, isolated) : null;
                // When no words come back, the slot falls through to the inline or line rendering.
                lines = date is not null ? [date]

                    // A list slot in running text reads inline, items separated by the slot's own separators.
                    : slot.JoinsOwnWay && field?.Type == "list" ? [ListAnswers.Inline(field, isolated, slot.Separator, slot.LastSeparator)]

                        // Otherwise the answer's own lines.
                        : DocumentGenerator.LinesFor(field, isolated);
            }
            if (slot.StartsSentence) lines = DocumentGenerator.SentenceCase(lines);

            // A slot marked in capitals prints its lines in upper case; the stored answer keeps its own.
            if (slot.InCapitals)
                lines = [.. lines.Select(line => line.ToUpper(CultureInfo.GetCultureInfo("en-AU")))];

            // Nothing to print and the slot holds only its marker: the marker itself rides along.
            // Otherwise a required field left blank, not computed, gets its placeholder.
            string inline = sdt.InnerText;
            // The marker is kept only when every line is empty. Whitespace-only lines instead lead
            // to the placeholder test, which item-number slots never pass.
            if (lines.All(string.IsNullOrEmpty) && PlaceholderImporter.IsMarker(inline))
                lines = [inline];
            else if (lines.All(string.IsNullOrWhiteSpace) && field is { Required: true, Compute: null } && !slot.PrintsItemNumber)
                lines = [DraftPlaceholder(field)];

            rendered.Add(new RenderedSlot { SlotId = key, FieldId = slot.Field, Lines = lines, Region = DocumentAssembly.ParentPath(sdt, template) });
        }

        return rendered;
    }

    /// <summary>
    /// Write each slot's prepared lines into its content control — only where its text differs from them.
    /// </summary>
    private static void FillSlots(
        WordprocessingDocument document,
        Template template,
        LaidRegions assembly,
        IReadOnlyList<RenderedSlot> slots)
    {
        // Every content control marking a slot gets what was prepared under its key.
        foreach (SdtElement sdt in TemplateSlots.Stories(document).SelectMany(story => story.Descendants<SdtElement>()).ToList())
        {
            if (SlotKey(sdt, template, assembly) is not { } key) continue;
            if (slots.FirstOrDefault(candidate => candidate.SlotId == key) is not { } rendered) continue;

            // A control already showing the prepared text is left untouched.
            if (sdt.InnerText != rendered.Text)
                DocumentGenerator.Fill(sdt, rendered.Lines);
        }
    }

    /// <summary>The ordinal written into a list slot standing for an answered member — its one number, for draft and download alike.</summary>
    private static string ItemNumber(IReadOnlyDictionary<string, string> answers, string listId, string? item)
    {
        // Positions are 1-based among the recorded members, so the third member prints "3". With
        // no item, or a member not found, the slot prints nothing.
        int position = item is null ? -1 : ListAnswers.Items(answers.GetValueOrDefault(listId)).ToList().FindIndex(candidate => candidate.Key == item);
        return position < 0 ? string.Empty : (position + 1).ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>The answer a slot prepares: the recorded whole, or one list member's value.</summary>
    private static string ValueOf(Template template, IReadOnlyDictionary<string, string> answers, string fieldId, string? item)
    {
        // A list member's slot takes that member's value from its list's answer, or empty when the
        // member is absent.
        if (item is not null && ListAnswers.ListOf(template, fieldId) is { } list)
            return ListAnswers.Items(answers.GetValueOrDefault(list.Id)).FirstOrDefault(candidate => candidate.Key == item)?.Value(fieldId) ?? string.Empty;

        return answers.GetValueOrDefault(fieldId) ?? string.Empty;
    }

    /// <summary>
    /// The downloadable bytes: the document is closed, which writes it to the stream, and the stream's contents returned.
    /// </summary>
    public byte[] Save()
    {
        Document.Dispose();   // flush before reading the stream from offset 0
        // ToArray copies the whole buffer, whatever the stream's position.
        return _stream.ToArray();
    }

    public void Dispose()
    {
        // The document is closed before the stream it writes into.
        Document.Dispose();
        _stream.Dispose();
    }
}
