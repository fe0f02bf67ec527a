using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Wordprocessing;

namespace Lornetec.HttpListener.Create.Services;

public static partial class TemplateAuthoring
{
    /// <summary>
    /// Makes the words at <paramref name="start"/> of the paragraph's typed text a place asking
    /// <paramref name="fieldId"/>: they go into an inline content control tagged with the field,
    /// which preparing the draft then gives a slot of its own.
    /// </summary>
    public static void Mark(List<Paragraph> paragraphs, Paragraph paragraph, int start, string words, string fieldId)
    {
        var text = ParagraphRuns.TextOf(paragraph);
        if (start < 0 || words.Length == 0 || start + words.Length > text.Length
            || string.CompareOrdinal(text, start, words, 0, words.Length) != 0)
            throw new OwnerToolsRefusedException(OwnerToolsRefusedException.Kinds.Conflict, "pageChanged",
                "The Word file changed since this page was drawn. Pick the words again.");

        // Cutting splits runs at both ends without moving text; the words must then be plain
        // typed runs side by side, not across a place, field or link already there.
        var cut = ParagraphRuns.Cut(paragraph, start, start + words.Length);
        if (cut is not { Count: > 0 } || !ParagraphRuns.OnlyText(cut) || !ParagraphRuns.Adjacent(cut))
            throw new OwnerToolsRefusedException(OwnerToolsRefusedException.Kinds.Unprocessable, "placeAcrossMarks",
                "Those words run into a place, field or link already there: pick words beside it.");

        // Content control ids are unique across every story of the document.
        var nextId = paragraphs.Select(each => each.Ancestors<OpenXmlPartRootElement>().FirstOrDefault())
            .OfType<OpenXmlPartRootElement>().Distinct()
            .SelectMany(story => story.Descendants<SdtId>())
            .Select(id => id.Val?.Value ?? 0).DefaultIfEmpty(0).Max() + 1;
        var content = new SdtContentRun();
        cut[0].InsertBeforeSelf(new SdtRun(new SdtProperties(new Tag { Val = fieldId }, new SdtId { Val = nextId }), content));
        foreach (var run in cut)
        {
            run.Remove();
            content.Append(run);
        }
    }

    /// <summary>Takes the place <paramref name="slotId"/> off the draft, keeping its words where it stood.</summary>
    public static void Unmark(List<Paragraph> paragraphs, string slotId)
    {
        // Each story (body, header or footer) is searched once.
        var place = paragraphs.Select(paragraph => paragraph.Ancestors<OpenXmlPartRootElement>().FirstOrDefault())
                        .OfType<OpenXmlPartRootElement>().Distinct()
                        .SelectMany(story => story.Descendants<SdtElement>())
                        .FirstOrDefault(sdt => SlotTag.Parse(sdt.SdtProperties?.GetFirstChild<Tag>()?.Val?.Value)?.Slot == slotId)
                    ?? throw new OwnerToolsRefusedException(OwnerToolsRefusedException.Kinds.NotFound, "placeNotFound",
                        "That place isn't in the Word file any more.");

        // Only an inline place is taken off here; a place round whole paragraphs is left to Word.
        if (place is not SdtRun { SdtContentRun: { } content })
            throw new OwnerToolsRefusedException(OwnerToolsRefusedException.Kinds.Unprocessable, "placeNotInLine",
                "That place is whole paragraphs; take it out in Word.");

        foreach (var child in content.ChildElements.ToList())
        {
            child.Remove();
            place.InsertBeforeSelf(child);
        }
        place.Remove();
    }
}
