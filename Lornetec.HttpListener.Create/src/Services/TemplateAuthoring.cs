/*
 * Turns an uploaded Word file into a template by working on a copy of its bytes in memory. Every
 * content control in every story is read in document order and sorted by its tag. Region
 * placements are removed, and style, guidance, clause and resource controls are left as they are.
 * Term and `ref:` controls are rewritten. The rest are matched to this template's slot ids,
 * reusing ids from the previous version, or are reported for fixing. The `slots`, `used`,
 * `regions` and `terms` collections fill up as the loop goes, so an earlier control wins any id or
 * region a later one wants. The pass then drops unmatched revision marks, marks guidance, strips
 * macros, legacy settings, some custom properties and custom XML parts, and saves each part before
 * the package closes and the bytes are read back.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Lornetec.HttpListener.Create.Configuration;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.CustomProperties;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace Lornetec.HttpListener.Create.Services;

/// <summary>
/// How a Word document is marked up to become a template.
/// </summary>
public static partial class TemplateAuthoring
{
    /// <summary>
    /// Controls whose tags begin with this prefix are passed over by Prepare and keep their tags.
    /// </summary>
    public const string StyleTagPrefix = "ds:";

    /// <summary>
    /// Prefixes looked up in Printings: a tag such as `number:x` gives the slot Prints
    /// "itemNumber", and `upper:x` gives it Case "upper", for the field named after the prefix.
    /// </summary>
    public const string NumberPrefix = "number:";
    public const string UpperPrefix = "upper:";

    /// <summary>
    /// `sentence:` sets the slot's Case to "sentence"; `words:` sets its Prints to "words".
    /// </summary>
    public const string SentencePrefix = "sentence:";
    public const string WordsPrefix = "words:";

    private const string WordprocessingNamespace = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";

    /// <summary>
    /// The WordprocessingML main namespace; IsMark and RemoveLegacySettings compare an element's
    /// NamespaceUri against it.
    /// </summary>
    private const string WordNamespace = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";

    /// <summary>
    /// Where both are consulted, `form` is asked before `previous`; `declaredFields` only feeds the
    /// UndeclaredFields check at the end.
    /// </summary>
    public static PreparedWordTemplate Prepare(string templateId, byte[] docx, Template? previous, IReadOnlyCollection<string> declaredFields, DraftingAids? aids = null, Template? form = null)
    {
        // A null `aids` falls back to the default set.
        aids ??= DraftingAids.Default;

        // The edits go into this stream, not into `docx`. It is read back only after the document
        // is disposed at the end of the using block, so every saved part is in the bytes.
        using var work = new MemoryStream();
        work.Write(docx);

        var controls = new List<PreparedControl>();
        var slots = new Dictionary<string, TemplateSlotDefinition>(StringComparer.Ordinal);
        var terms = new Dictionary<string, string>(StringComparer.Ordinal);

        // With neither a form nor a previous version the upload is treated as a template, not a
        // clause.
        var isClause = (form ?? previous)?.IsClause == true;
        // Seeded with the previous version's retired slot ids, so neither the reuse search nor
        // NextSlotId hands one of them out again.
        var used = new HashSet<string>(previous?.Retired.Slots ?? Array.Empty<string>(), StringComparer.Ordinal);
        var regions = new Dictionary<string, TemplateRegion>(StringComparer.Ordinal);
        IReadOnlyList<TemplateGuidance> guidance;
        IReadOnlyList<string> notes;

        using (var document = WordprocessingDocument.Open(work, true, WordFile.Settings))
        {
            if (document.MainDocumentPart?.Document?.Body is null)
                throw new InvalidDataException("The Word file has no body.");
            // Materialised once, so every later step walks the same set of stories.
            var stories = TemplateSlots.Stories(document).ToList();

            StaleFields.Mark(stories);

            // Ids of slots whose placeable controls already carry this template's slot tag. An
            // untagged control matched by field cannot take one of these, so each tagged control
            // keeps its own id.
            var keptByTag = stories.SelectMany(story => story.Descendants<SdtElement>()).Where(sdt => TemplateSlots.Unplaceable(sdt) is null)
                .Select(sdt => SlotTag.Parse(sdt.SdtProperties?.GetFirstChild<Tag>()?.Val?.Value)).Where(tag => tag?.Item1 == templateId)
                .Select(tag => LogicPath.Split(tag!.Value.Item2).Item1).ToHashSet(StringComparer.Ordinal);

            // Taking an outer control out takes everything it holds with it, so a
            // control no longer in a part is passed over.
            foreach (var sdt in stories.SelectMany(story => story.Descendants<SdtElement>()).ToList())
            {
                if (!sdt.Ancestors<OpenXmlPartRootElement>().Any()) continue;
                // A control without properties gets an empty set here, so the tag edits below
                // always have somewhere to go.
                var id = sdt.SdtProperties                    ??= new SdtProperties();
                var tag = id.GetFirstChild<Tag>()?.Val?.Value;
                var title = id.GetFirstChild<SdtAlias>()?.Val?.Value;
                // What the control was, as reported back: its tag, else its title, else empty.
                var was = tag ?? title ?? string.Empty;

                // Every reported control passes through here to get a readable Label from LabelOf.
                void AddControl(PreparedControl control)
                    => controls.Add(control with { Label = LabelOf(control, tag, title, form ?? previous) });

                // A placement of one of this template's regions, with a path after the region id,
                // whose region a control earlier in this pass already claimed. It is removed, as
                // the unit DocumentAssembly.UnitOf gives when a template is known, and is not
                // reported.
                if (RegionTag.Parse(tag) is { } region && region.Item1 == templateId
                    && LogicPath.Split(region.Item2) is var (regionId, rest) && rest is not null && regions.ContainsKey(regionId))
                {
                    var placing = form ?? previous;
                    (placing is null ? sdt : DocumentAssembly.UnitOf(sdt, placing)).Remove();
                    continue;
                }

                // Style, guidance and clause tags, and controls inside a resources control, are
                // left untouched and not reported.
                if (tag?.StartsWith(StyleTagPrefix, StringComparison.Ordinal) == true)
                    continue;

                if (GuidanceMarks.IsGuidance(tag))
                    continue;

                if (ClauseTag.Parse(tag) is not null)
                    continue;

                if (sdt.Ancestors<SdtElement>().Any(ResourcesElement.Named))
                    continue;

                // The term comes from a term tag or from a plain `term:` tag. Either way the tag
                // is stripped at once, so a control that is rejected below no longer says a term.
                var onPaper = TermTag.Parse(tag)?.Item2 ?? OwnersTerm(tag);
                if (onPaper is not null)
                {
                    id.RemoveAllChildren<Tag>();

                    // Only a clause keeps a term, only on an inline control, and only when
                    // TermTag.IsTerm accepts the name. The tag is rewritten in this template's own
                    // form.
                    if (isClause && TermTag.IsTerm(onPaper) && sdt is SdtRun)
                    {
                        id.Append(new Tag { Val = TermTag.Of(templateId, onPaper) });
                        // The term's wording comes from the form, else the previous version, else
                        // the control's trimmed text. TryAdd keeps the first wording when a term
                        // is marked twice.
                        terms.TryAdd(onPaper, (form?.Terms?.GetValueOrDefault(onPaper)
                            ?? previous?.Terms?.GetValueOrDefault(onPaper))
                            ?? sdt.InnerText.Trim());
                        AddControl(new PreparedControl { Was = was, Note = "a defined term, which a template placing the clause can name its own way" });
                        continue;
                    }

                    // Anything else with a term tag is reported for fixing. The note depends on
                    // whether this is a clause and whether the control is inline.
                    AddControl(new PreparedControl { Was = was, ToFix = true, Note = isClause
                        ? (sdt is SdtRun
                            ? "names its term with more than letters and digits after a first letter; rename it and mark it again"
                            : "is a term round whole paragraphs, where a term is a word or two in a line; select just the words and mark them again")
                        : "says a defined term, which only a clause can; take the mark off, and say the clause's terms where the template places it" });
                    continue;
                }

                if (tag?.StartsWith("ref:", StringComparison.Ordinal) == true)
                {
                    // The text after `ref:` is the clause id; Reference either replaces the
                    // control or strips its tag.
                    AddControl(Reference(sdt, tag[4..].Trim(), isClause, was));
                    continue;
                }

                if (PreparedRegions.Proposed(sdt, tag, title) is { } claim)
                {
                    // Take records the region in `regions`, which the region check at the top of
                    // the loop reads for later controls.
                    AddControl(PreparedRegions.Take(sdt, claim, templateId, regions, previous, form, was));
                    continue;
                }

                // Unplaceable returns the reason as text. Only this template's slot tag is
                // removed; a tag belonging to another template is kept.
                if (TemplateSlots.Unplaceable(sdt) is { } stranded)
                {
                    if (SlotTag.Parse(tag) is var strandedSlot && strandedSlot?.Item1 == templateId)
                        id.RemoveAllChildren<Tag>();
                    AddControl(new PreparedControl { Was = was, ToFix = true, Note = stranded });
                    continue;
                }

                // Set when the control carries a slot tag belonging to another template, as
                // happens when one template's Word file is copied into another.
                var otherTemplateId = SlotTag.Parse(tag) is { } slotTag && slotTag.Item1 != templateId ? slotTag.Item1 : null;

                if (otherTemplateId is null && SlotTag.Parse(tag) is { } ownTag)
                {
                    var (slotId, suffix) = LogicPath.Split(ownTag.Item2);
                    // The conditional binds looser than `??`, so a slot id already filled gives
                    // null. Otherwise the field comes from the previous slot of that id, else from
                    // the title.
                    var slotField = slots.ContainsKey(slotId) ? null : previous?.Slots.GetValueOrDefault(slotId)?.Field ?? FieldFrom(title);

                    // A second control with the same slot id is reported rather than registered,
                    // so the first control in document order keeps the slot.
                    if (slotField is null || slots.ContainsKey(slotId))
                    {
                        AddControl(new PreparedControl { Was = was, ToFix = true, Note = slots.ContainsKey(slotId)
                            ? "is in the template twice, so the copy is left as text; mark it again to print the answer there too"
                            : "prints no question; give the control a title naming its question, such as Client name" });
                        continue;
                    }

                    // A tag with a path after the slot id is cut back to the bare slot id.
                    if (suffix is not null)
                    {
                        id.RemoveAllChildren<Tag>();
                        id.Append(new Tag { Val = SlotTag.Of(templateId, slotId) });
                    }

                    // A question the form records but never prints cannot be a slot; the tag is
                    // stripped so the control stays as plain text.
                    if (form?.Field(slotField)?.IsRecorded == true)
                    {
                        id.RemoveAllChildren<Tag>();
                        AddControl(new PreparedControl { Was = was, ToFix = true, Note = RecordedNote });
                        continue;
                    }

                    // Case, Prints and separators carry over from the form's slot, else the
                    // previous version's slot of the same id.
                    var known = form?.Slots.GetValueOrDefault(slotId) ?? previous?.Slots.GetValueOrDefault(slotId);
                    slots[slotId] = new() { Field = slotField, Case = known?.Case, Prints = known?.Prints, Separator = known?.Separator, LastSeparator = known?.LastSeparator };
                    used.Add(slotId);
                    AddControl(new PreparedControl { Was = was, SlotId = slotId, FieldId = slotField });
                    continue;
                }

                // The first Printings entry whose prefix starts the tag. The default tuple has a
                // null Prefix, which is what `joined` tests.
                var printing = otherTemplateId is null
                    ? Printings.FirstOrDefault(each => tag?.StartsWith(each.Prefix, StringComparison.Ordinal) == true)
                    : default;
                // For example `join(, )( and ):parties` gives between ", ", last " and " and list
                // "parties". The prefix becomes everything before the list, so the field is read
                // from "parties", with no case or parameter.
                var joining = otherTemplateId is null && tag is not null ? JoinTagPattern().Match(tag) : Match.Empty;
                if (joining.Success) printing = (tag![..joining.Groups["list"].Index], null, null);
                var joined = printing.Prefix is not null;

                // Any other colon tag on an untagged control is an unknown prefix and is skipped
                // without a report.
                if (otherTemplateId is null && !joined && tag?.Contains(':') == true)
                    continue;

                // A joined or printing tag names its field after the prefix. A foreign slot tag
                // uses the title, else the part of its slot id before the first '-'
                // ("signedByName-2" gives "signedByName"). A plain tag such as "Client name" gives
                // "clientName", with the title as fallback.
                var fieldId = !joined
                    ? (otherTemplateId is not null
                        ? (FieldFrom(title) ?? SlotTag.Parse(tag)!.Value.Item2.Split('-')[0])
                        : FieldFrom(tag) ?? FieldFrom(title))
                    : FieldFrom(tag![printing.Prefix.Length..]);

                if (fieldId is null)
                {
                    AddControl(new PreparedControl { Was = was, ToFix = true,
                        Note = "prints no question; give the control a title naming its question, such as Client name" });
                    continue;
                }

                // A foreign slot tag is stripped here so it no longer points at another template;
                // a plain tag is left as typed.
                if (form?.Field(fieldId)?.IsRecorded == true)
                {
                    if (otherTemplateId is not null)
                        id.RemoveAllChildren<Tag>();
                    AddControl(new PreparedControl { Was = was, ToFix = true, Note = RecordedNote });
                    continue;
                }

                // The previous version's slot for this field with the lowest ordinal id, skipping
                // ids held by tagged controls or used in this pass. If the previous version had
                // clientName and clientName-2, three untagged clientName controls get clientName,
                // clientName-2 and then clientName-3 from NextSlotId.
                var existing = previous?.Slots
                    .Where(slot => slot.Value.Field == fieldId && !keptByTag.Contains(slot.Key) && !used.Contains(slot.Key))
                    .Select(slot => slot.Key).Order(StringComparer.Ordinal).FirstOrDefault()
                    ?? NextSlotId(fieldId, used, previous);

                used.Add(existing);

                // Settings carry over only from a previous slot of this id that prints the same
                // field.
                var kept = previous?.Slots.GetValueOrDefault(existing);
                var placed = kept is { Field: var kept1 } && kept1 == fieldId
                    ? kept
                    : null;

                // A printing prefix's case or parameter, and a join tag's separators, take
                // precedence over carried settings.
                slots[existing] = new() { Field = fieldId, Case = printing.NamesAs ?? placed?.Case, Prints = printing.Parameter ?? placed?.Prints, Separator = joining.Success ? joining.Groups["between"].Value : placed?.Separator, LastSeparator = joining.Success ? joining.Groups["last"].Value : placed?.LastSeparator };
                id.RemoveAllChildren<Tag>();
                id.Append(new Tag { Val = SlotTag.Of(templateId, existing) });

                // The data binding is dropped along with the old tag.
                id.RemoveAllChildren<DataBinding>();
                AddControl(new PreparedControl { Was = was, SlotId = existing, FieldId = fieldId,
                    Note = otherTemplateId is not null ? "came with a copy of another template's Word file, and is now this template's" : null });
            }

            // Run after every removal above, which can take one end of a range with it.
            foreach (var story in stories)
                DropUnpairedRevisionMarks(story);

            // Guidance marking looks slot ids up in the slots gathered in this pass.
            guidance = GuidanceMarks.Mark(document, templateId, aids, slotId => slots.GetValueOrDefault(slotId)?.Field);

            var unlinks = RemoveMacros(document);
            var missing = ActiveFields.Unlink(document);
            // Macro notes come first, then whatever ActiveFields.Unlink reports.
            notes = [.. unlinks, .. missing];

            RemoveLegacySettings(document);

            var customProperties = document.CustomFilePropertiesPart?.Properties;
            if (customProperties is not null)
            {
                // Custom properties whose names start with a fixed prefix are removed, and the
                // properties part is saved only when it exists.
                customProperties.Elements<CustomDocumentProperty>()
                    .Where(p => p.Name?.Value?.StartsWith("WellaNor", StringComparison.Ordinal) ?? false).ToList().ForEach(p => p.Remove());

                customProperties.Save();
            }

            var main = document.MainDocumentPart!;
            // The list is copied first because parts are deleted while iterating. Only parts whose
            // text DocumentPart.Parse accepts are deleted.
            foreach (var part in main.CustomXmlParts.ToList())
            {
                string text;
                using (var reader = new StreamReader(part.GetStream()))
                    text = reader.ReadToEnd();
                if (DocumentPart.Parse(text) is not null)
                    main.DeletePart(part);
            }
            // The main document, headers and footers are saved explicitly so their in-memory edits
            // reach the package before it closes.
            main.Document!.Save();

            foreach (HeaderPart? header in main.HeaderParts)
                if (header.Header is not null)
                    header.Header.Save();
            foreach (FooterPart? footer in main.FooterParts)
                if (footer.Footer is not null)
                    footer.Footer.Save();

            // The type changes last, while the package is still open.
            TypeWithoutMacros(document);
        }

        // Declared ids are the given ones plus the item ids nested in the form's or previous
        // version's fields; top-level field ids are not added here.
        var declared = declaredFields.ToHashSet(StringComparer.Ordinal);
        declared.UnionWith((form ?? previous)?.Fields.SelectMany(field => field.Fields).Select(item => item.Id) ?? Array.Empty<string>());

        return new()
        {
            Docx = work.ToArray(),
            Slots = slots,
            Controls = controls,
            UndeclaredFields = [.. slots.Values.Select(slot => slot.Field).Distinct().Where(field => !declared.Contains(field)).Order(StringComparer.Ordinal)],
            Guidance = guidance,
            Notes = notes,
            Regions = regions,
            Terms = isClause ? terms : null,
        };
    }

    /// <summary>
    /// The `join` form of a tag: a list's items read together, between the given separators.
    /// </summary>
    public static string JoinTag(string list, string between, string last)
        => $"join({between})({last}):{list}";

    /// <summary>
    /// `between` takes up to 10 characters and `last` up to 12, neither with parentheses, and the
    /// list name has no colon.
    /// </summary>
    [GeneratedRegex("^join\\((?<between>[^()]{0,10})\\)\\((?<last>[^()]{0,12})\\):(?<list>[^:]+)$")]
    private static partial Regex JoinTagPattern();

    /// <summary>
    /// Deletes every revision mark that has lost its match: a range end with no opening
    /// mark still in the story (or the reverse). Matched pairs are left alone.
    /// </summary>
    private static void DropUnpairedRevisionMarks(OpenXmlElement story)
    {
        // Matches Word-namespace elements such as customXmlInsRangeStart or customXmlDelRangeEnd.
        static bool IsMark(OpenXmlElement element) => element.NamespaceUri == WordNamespace
            && element.LocalName.StartsWith("customXml", StringComparison.Ordinal)
            && (element.LocalName.EndsWith("RangeStart", StringComparison.Ordinal) || element.LocalName.EndsWith("RangeEnd", StringComparison.Ordinal));

        // The kind is the local name before "Range", so a start and its end share the key
        // ("customXmlInsRangeStart" and "customXmlInsRangeEnd" both give "customXmlIns"), together
        // with the w:id value.
        static (string Kind, string Id) MarkKeyOf(OpenXmlElement mark)
            => (mark.LocalName[..mark.LocalName.LastIndexOf("Range", StringComparison.Ordinal)],
                mark.GetAttribute("id", WordNamespace).Value ?? string.Empty);

        // Any group other than exactly two is removed whole: a lone start, a lone end, or three
        // marks sharing one id.
        foreach (var pair in story.Descendants().Where(IsMark).GroupBy(MarkKeyOf)
            .Where(pair => pair.Count() != 2))
            foreach (var mark in pair) mark.Remove();
    }

    /// <summary>A `ref:` control, replaced by a field that prints the clause's number.</summary>
    private static PreparedControl Reference(SdtElement sdt, string clauseId, bool isClause, string was)
    {
        // A clause, a block-level control or an invalid clause id cannot hold a reference, so the
        // control keeps its content and loses its tag.
        if (isClause || sdt is not SdtRun || !TemplateId.IsValid(clauseId))
        {
            sdt.SdtProperties?.RemoveAllChildren<Tag>();
            return new() { Was = was, ToFix = true, Note = isClause
                ? "refers to another clause by number, which only the template placing both clauses can"
                : (sdt is SdtRun
                    ? "names no clause in the library; check the clause after ref and mark it again"
                    : "is a reference round whole paragraphs, where a reference is a word in a line; select just the word and mark it again") };
        }

        // The run's own styling is kept, so the number prints as the word around
        // it did.
        var runProps = sdt.Descendants<RunProperties>().FirstOrDefault();
        // The field runs, showing "[clauseId]" until Word updates them, go in before the control
        // in order, and then the control itself is removed.
        foreach (var run in ClauseReferences.Field(clauseId, $"[{clauseId}]", runProps))
            sdt.InsertBeforeSelf(run);
        sdt.Remove();
        return new() { Was = was, Note = "refers to a clause by its number, which Word keeps up to date" };
    }

    /// <summary>
    /// The term a `term:` tag names: `term:buyer`.
    /// </summary>
    private static string? OwnersTerm(string? tag)
        => tag?.StartsWith("term:", StringComparison.Ordinal) == true
            ? tag["term:".Length..].Trim() : null;

    /// <summary>
    /// Removes a document's macros: a VBA project part, its customisation parts, and the
    /// template the file is attached to, whose own project would run in every document made from this one.
    /// </summary>
    private static List<string> RemoveMacros(WordprocessingDocument document)
    {
        // One note per kind of change, returned for Prepare to report.
        var notes = new List<string>();
        var mainPart = document.MainDocumentPart!;

        if (mainPart.VbaProjectPart is { } vba)
        {
            mainPart.DeletePart(vba);
            notes.Add("the file had macros (a VBA project); Create never runs them, and took them out: the questions they asked are the form's to ask now");
        }
        if (mainPart.CustomizationPart is { } customization)
        {
            // Customisation parts go without a note of their own.
            mainPart.DeletePart(customization);
        }

        // Ribbon and toolbar parts may be several, but the "ribbon" check lets only one note be
        // added for all of them.
        foreach (var part in new OpenXmlPart?[] { document.RibbonExtensibilityPart, document.RibbonAndBackstageCustomizationsPart, document.QuickAccessToolbarCustomizationsPart })
        {
            if (part is null) continue;
            document.DeletePart(part);
            if (!notes.Any(note => note.Contains("ribbon", StringComparison.Ordinal)))
                notes.Add("the file changed Word's ribbon or toolbar; those changes were taken out");
        }

        // The attached template is linked through an external relationship on the settings part,
        // and the link is deleted along with the element.
        if (mainPart.DocumentSettingsPart?.Settings?.GetFirstChild<AttachedTemplate>() is { } attached)
        {
            var relationship = attached.Id?.Value;
            var link = relationship is null ? null : mainPart.DocumentSettingsPart.ExternalRelationships
                .FirstOrDefault(link => link.Id == relationship);
            attached.Remove();
            if (link is not null) mainPart.DocumentSettingsPart.DeleteExternalRelationship(link);
            mainPart.DocumentSettingsPart.Settings!.Save();
            // The note names the file from the last segment of the link's URI, unescaped, so a URI
            // ending in Letter%20Pack.dotm gives "Letter Pack.dotm".
            notes.Add("the file was attached to " + (link is null ? "a Word template" : Uri.UnescapeDataString(Path.GetFileName(link.Uri.OriginalString)))
                + ", whose macros Word would run in every document made from it; Create detached it");
        }

        return notes;
    }

    /// <summary>
    /// Removes the document settings listed in <see cref="LegacySettings"/>.
    /// </summary>
    private static void RemoveLegacySettings(WordprocessingDocument document)
    {
        // With no settings part there is nothing to remove.
        var settings = document.MainDocumentPart?.DocumentSettingsPart?.Settings;
        if (settings is null) return;

        var gone = settings.ChildElements
            .Where(child => child.NamespaceUri == WordNamespace && LegacySettings.Contains(child.LocalName))
            .ToList();
        // Nothing is saved when no legacy setting is present.
        if (gone.Count == 0) return;

        gone.ForEach(element => element.Remove());
        settings.Save();
    }

    /// <summary>
    /// A macro-enabled document or template becomes its counterpart without macros.
    /// </summary>
    private static void TypeWithoutMacros(WordprocessingDocument document)
    {
        // Any other document type is left as it is.
        if (document.DocumentType is WordprocessingDocumentType.MacroEnabledDocument or WordprocessingDocumentType.MacroEnabledTemplate)
            document.ChangeDocumentType(document.DocumentType == WordprocessingDocumentType.MacroEnabledTemplate
                ? WordprocessingDocumentType.Template
                : WordprocessingDocumentType.Document);
    }

    /// <summary>
    /// The first source that gives a label wins. That is the form's region description, then the
    /// label of the form field the control asks, then an item label written as a possessive, then
    /// the humanised region id, then the typed words, then a fixed fallback.
    /// </summary>
    private static string LabelOf(PreparedControl control, string? tag, string? title, Template? form)
    {
        var regionId = control.RegionId ?? (RegionTag.Parse(tag) is { } region ? LogicPath.Split(region.Item2).Item1 : null);
        if (regionId is not null && form?.Regions.GetValueOrDefault(regionId)?.Description is { } prose)
            return prose;

        // The title, else the part of a non-slot tag after its first colon. A tag without a colon
        // is used whole, since IndexOf gives -1 and the slice starts at 0.
        var typed = title ?? (tag is null || SlotTag.Parse(tag) is not null ? null : tag[(tag.IndexOf(':', StringComparison.Ordinal) + 1)..]);
        // The control's own field, else the field of the form slot the tag names, else a field
        // read from the typed words.
        var question = control.FieldId ?? (SlotTag.Parse(tag) is { } slotTag ? form?.Slots.GetValueOrDefault(LogicPath.Split(slotTag.Item2).Item1)?.Field : null) ?? FieldFrom(typed);
        foreach (var field in form?.Fields ?? Array.Empty<TemplateField>())
        {
            if (field.Id == question)
                return field.Label;

            if (field.Fields.FirstOrDefault(asked => asked.Id == question) is { } item)
            {
                var noun = field.Item ?? field.Label;
                // With field item "Party" and item label "Email address" this gives "Party's email
                // address". A label like "VAT number", whose second letter is a capital, keeps its
                // first capital.
                return $"{noun}'s {(item.Label.Length > 1 && char.IsLower(item.Label[1]) ? char.ToLowerInvariant(item.Label[0]) + item.Label[1..] : item.Label)}";
            }
        }

        if (regionId is not null)
            return TemplateVersions.Humanised(regionId);

        return typed is { Length: > 0 } words
            ? InWords(words) : "A content control with no title";
    }

    /// <summary>The author's own word for what a control asks, written back out in ordinary words ("Client name").</summary>
    private static string InWords(string typed)
    {
        // Splits camel-case boundaries and turns runs of '-' or '_' into spaces. For example
        // "clientName" gives "client Name", which changed, so the rest is lower-cased to "Client
        // name". Words that come through unchanged keep their own letters.
        var words = Regex.Replace(typed.Trim(), "(?<=[a-z0-9])(?=[A-Z])|[-_]+", " ");
        // Typed text of only spaces trims down to nothing.
        if (words.Length == 0) return words;

        var sentence = char.ToUpperInvariant(words[0]) + (words == typed.Trim() ? words[1..] : words[1..].ToLowerInvariant());
        return sentence;
    }

    /// <summary>
    /// A field id out of a word as a person wrote it ("Client name", "Consultant's
    /// email"), or null where there is none to go by.
    /// </summary>
    internal static string? FieldFrom(string? named)
    {
        // A blank name gives no field id.
        if (string.IsNullOrWhiteSpace(named)) return null;
        var trimmed = named.Trim();
        // A name already shaped as a field id is kept as it is.
        if (FieldIdPattern().IsMatch(trimmed)) return trimmed;

        // Splits on anything that is not an ASCII letter or digit and camel-cases the pieces.
        // "Consultant's email" gives consultant, s and email, so "consultantSEmail". A first word
        // starting with a digit, as in "2nd party", gives null.
        var words = Regex.Split(trimmed, "[^A-Za-z0-9]+").Where(word => word.Length > 0).ToList();
        if (words.Count == 0 || !char.IsAsciiLetter(words[0][0])) return null;
        var camel = string.Concat(words.Select((word, i) => i == 0 ? word.ToLowerInvariant()
            : char.ToUpperInvariant(word[0]) + word[1..].ToLowerInvariant()));

        return FieldIdPattern().IsMatch(camel) ? camel : null;
    }

    /// <summary>The field's own id where it is free, otherwise the first free numbered one ("signedByName-2").</summary>
    private static string NextSlotId(string fieldId, HashSet<string> used, Template? previous)
    {
        // Every id the previous version had counts as taken, not just those used in this pass.
        var taken = new HashSet<string>(used, StringComparer.Ordinal);
        taken.UnionWith(previous?.Slots.Keys ?? Array.Empty<string>());
        if (!taken.Contains(fieldId)) return fieldId;

        // Numbering starts at 2, so with "signedByName" and "signedByName-2" taken the result is
        // "signedByName-3".
        var number = 2;
        while (taken.Contains($"{fieldId}-{number}")) number++;
        return $"{fieldId}-{number}";
    }

    /// <summary>
    /// A lower-case ASCII letter followed only by ASCII letters and digits.
    /// </summary>
    [GeneratedRegex("^[a-z][A-Za-z0-9]*$")]
    private static partial Regex FieldIdPattern();

    /// <summary>Each way an answer is printed, and any parameters its area has.</summary>
    private static readonly (string Prefix, string? NamesAs, string? Parameter)[] Printings = [(NumberPrefix, null, "itemNumber"), (UpperPrefix, "upper", null), (SentencePrefix, "sentence", null), (WordsPrefix, null, "words")];

    /// <summary>
    /// Settings children with these local names in the Word namespace are removed by
    /// RemoveLegacySettings.
    /// </summary>
    private static readonly HashSet<string> LegacySettings = new(StringComparer.Ordinal) { "doNotEmbedSmartTags" };

    /// <summary>The reason a control is recorded rather than printed, from the point of view of someone drafting (who can put one back without a developer, and who need to know why it is absent rather than only that it is).</summary>
    private const string RecordedNote = "asks a question recorded in the document and never printed, so it is left as it is; take the control out, or make the question one that prints";
}
