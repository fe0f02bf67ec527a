using System.Text;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace Lornetec.HttpListener.Create.Services;

/// <summary>
/// Which words a slot's printed text sits after.
/// </summary>
public static class SlotContexts
{
    /// <summary>How many words of context a label keeps.</summary>
    private const int Words = 6;

    /// <summary>
    /// The words before each of a template's slots, keyed by slot.
    /// </summary>
    public static IReadOnlyDictionary<string, string> Read(byte[] docx, string templateId)
    {
        try
        {
            // The document is opened read-only, over a stream that cannot be written.
            using var document = WordprocessingDocument.Open(new MemoryStream(docx, writable: false), isEditable: false, WordFile.Settings);
            var before = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (SdtElement sdt in TemplateSlots.Stories(document).SelectMany(story => story.Descendants<SdtElement>()))
            {
                // Only this template's slots count. Where a slot id appears more than once, its
                // first place in story order wins.
                if (SlotTag.Parse(DocumentAssembly.TagOf(sdt)) is (var owner, var slotId)
                    && owner == templateId
                    && !before.ContainsKey(slotId))
                {
                    before[slotId] = Before(sdt);
                }
            }

            return before;
        }
        catch (Exception exception) when (WordFile.Unreadable(exception))
        {
            // An unreadable document gives no context at all rather than failing the caller.
            return new Dictionary<string, string>();
        }
    }

    /// <summary>
    /// The last words in the paragraph before a slot.
    /// </summary>
    private static string Before(SdtElement place)
    {
        // A slot with no enclosing paragraph has no words before it.
        if (place.Ancestors<Paragraph>().FirstOrDefault() is not { } paragraph)
            return string.Empty;

        var before = new StringBuilder();
        // Descendants come in document order. The loop stops at the slot, so neither the slot's
        // own text nor anything after it is counted.
        foreach (OpenXmlElement underway in paragraph.Descendants())
        {
            if (ReferenceEquals(underway, place))
                break;
            if (underway is Text text)
                before.Append(text.Text);
        }

        // A null separator splits on any whitespace. Runs are joined with nothing between them, so
        // a word split across runs stays whole.
        var words = before.ToString().Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        // Nine words keep the last six, words four to nine. Fewer than six keep them all.
        return string.Join(' ', words.Skip(Math.Max(0, words.Length - Words)));
    }
}
