using DocumentFormat.OpenXml;

namespace Lornetec.HttpListener.Create.Services;

/// <summary>
/// Reads a paragraph's text, counting each element that is not text as one character.
/// </summary>
internal static class ParagraphSourceText
{
    private const string WordprocessingMl = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";

    /// <summary>Each counted element of the paragraph, with the position where it starts.</summary>
    public static IReadOnlyList<(OpenXmlElement Element, int Position)> Elements(OpenXmlElement paragraph)
    {
        var elements = new List<(OpenXmlElement, int)>();
        var position = 0;

        foreach (var element in Own(paragraph))
        {
            elements.Add((element, position));
            position += LengthOf(element);
        }

        return elements;
    }

    /// <summary>
    /// Deleted text is kept, so positions include tracked deletions.
    /// </summary>
    public static string Of(OpenXmlElement paragraph)
    {
        return string.Concat(Own(paragraph)
            .Select(element => IsNamed(element, "t") || IsNamed(element, "delText")
                ? element.InnerText
                : "\uFFFC"));
    }

    private static int LengthOf(OpenXmlElement element)
    {
        return IsNamed(element, "t") || IsNamed(element, "delText") ? element.InnerText.Length : 1;
    }

    /// <summary>
    /// Nested paragraphs are skipped. Tabs, breaks and other empty elements outside the counted
    /// names add nothing.
    /// </summary>
    private static IEnumerable<OpenXmlElement> Own(OpenXmlElement root)
    {
        foreach (var child in root.ChildElements)
        {
            // A fallback repeats the content of its choice, which is already counted.
            if (IsNamed(child, "p") || child is AlternateContentFallback)
            {
                continue;
            }

            if (IsNamed(child, "t") || IsNamed(child, "delText") || IsNamed(child, "sym") || IsNamed(child, "noBreakHyphen"))
            {
                yield return child;
            }
            else
            {
                foreach (var element in Own(child))
                {
                    yield return element;
                }
            }
        }
    }

    private static bool IsNamed(OpenXmlElement element, string localName)
    {
        return element.NamespaceUri == WordprocessingMl && element.LocalName == localName;
    }
}
