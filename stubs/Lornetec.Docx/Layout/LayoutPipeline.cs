// Stand-in for the maker's Word layout engine (Lornetec.Docx.Layout): no real layout. It reads the page size and
// margins of the document's last section (Letter with 1-inch margins where the file names none) and lays each
// paragraph of the body, in order, as one line of LineHeight points, as many lines to a page as fit between the top
// and bottom margins. A line's characters share one advance: CharacterWidth, narrowed so the line fits the margins.
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using Lornetec.Docx.Layout.Engine;
using Lornetec.Docx.Layout.Fonts;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace Lornetec.Docx.Layout;

public sealed class LayoutPipeline
{
    public const double LineHeight = 14.4;
    public const double CharacterWidth = 6;

    private const string WordprocessingMl = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";

    /// <summary>The stand-in keeps no cache and measures no fonts, so it uses none of its arguments.</summary>
    public LayoutPipeline(object? cache = null, object? log = null, SystemFontEnvironment? fonts = null)
    {
    }

    public LayoutResult Layout(Stream docx, LayoutOptions options, CancellationToken cancellationToken)
    {
        using var document = WordprocessingDocument.Open(docx, false);
        var body = document.MainDocumentPart?.Document?.Body;
        var map = new SourceMap();
        if (body is null)
            return new([], map);

        var section = body.Elements<W.SectionProperties>().LastOrDefault();
        var size = section?.GetFirstChild<W.PageSize>();
        var margin = section?.GetFirstChild<W.PageMargin>();
        var width = Points(size?.Width?.Value, 12240);
        var height = Points(size?.Height?.Value, 15840);
        var top = Points((uint?)Math.Abs(margin?.Top?.Value ?? 1440), 1440);
        var bottom = Points((uint?)Math.Abs(margin?.Bottom?.Value ?? 1440), 1440);
        var left = Points(margin?.Left?.Value, 1440);
        var right = Points(margin?.Right?.Value, 1440);
        var lineWidth = Math.Max(0, width - left - right);
        var perPage = Math.Max(1, (int)Math.Floor((height - top - bottom) / LineHeight));

        var paragraphs = body.Descendants<W.Paragraph>()
            .Where(paragraph => !paragraph.Ancestors<W.Paragraph>().Any())
            .ToList();
        var pages = new List<PageFrame>();
        for (var first = 0; first < paragraphs.Count; first += perPage)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var frames = new List<BlockFrame>();
            foreach (var (paragraph, line) in paragraphs.Skip(first).Take(perPage).Select((paragraph, line) => (paragraph, line)))
            {
                var bounds = new LayoutRect(left, top + line * LineHeight, lineWidth, LineHeight);
                var (text, mappings) = TextOf(paragraph);
                var run = new RunFrame
                {
                    Text = text,
                    Bounds = bounds with { Width = Math.Min(lineWidth, text.Length * CharacterWidth) },
                };
                if (options.RecordSources)
                    map.Add(run, mappings);
                frames.Add(new ParagraphFrame
                {
                    Bounds = bounds,
                    Paragraph = new() { ParaId = paragraph.ParagraphId?.Value },
                    ParagraphLines = [new LineFrame { Bounds = bounds, Runs = [run] }],
                });
            }
            pages.Add(new PageFrame { PageNumber = pages.Count + 1, Bounds = new(0, 0, width, height), Body = frames });
        }
        return new(pages, map);
    }

    private static double Points(uint? twips, uint fallback) => (twips ?? fallback) / 20.0;

    /// <summary>
    /// The paragraph's text as laid, with where each piece stands in the paragraph's own text: there each w:t and
    /// w:delText counts its length and each w:sym and w:noBreakHyphen counts one; only the w:t text is laid.
    /// </summary>
    private static (string Text, List<SourceMapping> Mappings) TextOf(W.Paragraph paragraph)
    {
        var text = new System.Text.StringBuilder();
        var mappings = new List<SourceMapping>();
        var position = 0;
        foreach (var element in Own(paragraph))
        {
            if (element.LocalName == "t")
            {
                mappings.Add(new(text.Length, element.InnerText.Length, new(paragraph.ParagraphId?.Value, position)));
                text.Append(element.InnerText);
            }
            position += element.LocalName is "t" or "delText" ? element.InnerText.Length : 1;
        }
        return (text.ToString(), mappings);
    }

    private static IEnumerable<OpenXmlElement> Own(OpenXmlElement root)
    {
        foreach (var child in root.ChildElements)
        {
            var word = child.NamespaceUri == WordprocessingMl;
            if (word && child.LocalName == "p" || child is AlternateContentFallback)
                continue;
            if (word && child.LocalName is "t" or "delText" or "sym" or "noBreakHyphen")
                yield return child;
            else
                foreach (var element in Own(child))
                    yield return element;
        }
    }
}
