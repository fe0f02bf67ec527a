/*
 * Finds the content controls in a document's body, headers and footers, keeps those whose tag
 * parses as a slot tag as FoundSlot records, and compares them with a form's template to build a
 * SlotReconciliation. Stories is the shared walk that TemplateRequirements also uses to look for
 * TOC fields. Read(path) opens the file read-only and closes it before returning. Reconcile works
 * only on the list it is given.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace Lornetec.HttpListener.Create.Services;

public static class TemplateSlots
{
    /// <summary>Everything in a wordprocessingml document that can hold a control: the body, and
    /// every header and footer its main part points at.</summary>
    public static IEnumerable<OpenXmlElement> Stories(WordprocessingDocument document)
    {
        var main = document.MainDocumentPart;

        // With no main part nothing is yielded, so Read returns an empty list and Reconcile then
        // reports every declared slot as not in the Word template.
        if (main == null)
        {
            yield break;
        }

        var body = main.Document?.Body;

        if (body != null)
        {
            yield return body;
        }

        // Only header and footer parts of the main part are walked after the body, so controls in
        // any other part are never seen by Read.
        foreach (var part in main.HeaderParts)
        {
            var header = part.Header;

            if (header != null)
            {
                yield return header;
            }
        }

        foreach (var part in main.FooterParts)
        {
            var footer = part.Footer;

            if (footer != null)
            {
                yield return footer;
            }
        }
    }

    public static IEnumerable<Paragraph> Paragraphs(WordprocessingDocument document) =>
        Stories(document).SelectMany(story => story.Descendants<Paragraph>());

    /// <summary>Why a control cannot carry a slot, or <c>null</c> if it can.</summary>
    public static string? Unplaceable(SdtElement sdt)
    {
        // The text-box check comes first, so a row control inside a text box gets the text-box
        // reason.
        if (sdt.Ancestors<TextBoxContent>().Any())
        {
            return "is in a text box, where Create cannot read it back to update it; "
                + "move it into the text";
        }

        if (sdt is SdtRow)
        {
            return "goes round table rows, which Word widens to the whole table when a document "
                + "is made; put a control in each cell instead";
        }

        return null;
    }

    public static IReadOnlyList<FoundSlot> Read(string path)
    {
        // Stories is lazy, but Read(document) copies the results into a List before this using
        // disposes the document, so the caller never enumerates a closed document.
        using var document = WordprocessingDocument.Open(path, false, WordFile.Settings);
        return Read(document);
    }

    public static IReadOnlyList<FoundSlot> Read(WordprocessingDocument document)
    {
        var found = new List<FoundSlot>();

        // Controls with no tag, or with a tag that lacks the prefix or either id, are dropped. A
        // missing w:id gives WordId 0. Text is the control's whole inner text, including that of
        // any nested controls.
        found.AddRange(Stories(document)
            .SelectMany(story => story.Descendants<SdtElement>())
            .Select(sdt => (sdt, tag: SlotTag.Parse(sdt.SdtProperties?.GetFirstChild<Tag>()?.Val?.Value)))
            .Where(found => found.tag != null)
            .Select(found => new FoundSlot
            {
                TemplateId = found.tag!.Value.Template,
                SlotId = found.tag!.Value.Slot,
                WordId = found.sdt.SdtProperties?.GetFirstChild<SdtId>()?.Val?.Value ?? 0,
                Text = found.sdt.InnerText
            }));

        return found;
    }

    /// <summary>Compares what a form's template names against the controls found in its Word file.</summary>
    public static SlotReconciliation Reconcile(
        Configuration.Template template,
        IReadOnlyList<FoundSlot> found)
    {
        // Only this template's slots count toward missing, extra and duplicate slots; the rest are
        // reported as ForeignSlots.
        var slots = found
            .Where(slot => slot.TemplateId == template.Id)
            .ToList();

        var inWordTemplate = slots
            .Select(slot => slot.SlotId)
            .ToHashSet(StringComparer.Ordinal);

        // The fields that at least one slot prints.
        var printed = template.Slots.Values
            .Select(slot => slot.Field)
            .ToHashSet(StringComparer.Ordinal);

        // what other fields depend on, with no control in the template: filled on the form instead
        var drivers = template.Fields
            .SelectMany(field => field.DependsOn)
            .ToHashSet(StringComparer.Ordinal);

        // and what logic reads
        drivers.UnionWith(TemplateLogicRules.UsedByLogic(template));

        // Recorded fields also count as drivers, so a recorded field with no slot is not reported
        // as printed nowhere.
        drivers.UnionWith(template.Fields
            .Where(field => field.IsRecorded)
            .Select(field => field.Id));

        // Each list is sorted ordinally. For example, with declared slots a and b, and a file
        // holding a twice, c, and dc:x:y, the result is not in template [b], not in form [c],
        // duplicates [a], foreign [dc:x:y]. Foreign tags are made distinct by their full tag.
        return new SlotReconciliation
        {
            SlotsNotInWordTemplate = [..template.Slots.Keys
                .Where(id => !inWordTemplate.Contains(id))
                .Order(StringComparer.Ordinal)],

            SlotsNotInForm = [..inWordTemplate
                .Where(id => !template.Slots.ContainsKey(id))
                .Order(StringComparer.Ordinal)],

            DuplicateSlots = [..slots
                .GroupBy(slot => slot.SlotId)
                .Where(group => group.Count() > 1)
                .Select(group => group.Key)
                .Order(StringComparer.Ordinal)],

            ForeignSlots = [..found
                .Where(slot => slot.TemplateId != template.Id)
                .Select(slot => SlotTag.Of(slot.TemplateId, slot.SlotId))
                .Distinct()
                .Order(StringComparer.Ordinal)],

            FieldsWithoutSlots = [..template.Fields
                .Select(field => field.Id)
                .Where(id => !printed.Contains(id) && !drivers.Contains(id))
                .Order(StringComparer.Ordinal)]
        };
    }
}
