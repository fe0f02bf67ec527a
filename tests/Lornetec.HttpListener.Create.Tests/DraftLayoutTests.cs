/*
 * Lays out a seven-paragraph document on small pages with DraftLayout. It checks the page count,
 * page size, SVG width, each paragraph's text and the page each paragraph's line falls on.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Wordprocessing;
using Lornetec.HttpListener.Create.Services;

namespace Lornetec.HttpListener.Create.Tests;

// Kept out of the build (see the test project file) until 003's DraftLayout.cs builds.
public class DraftLayoutTests
{
    [Fact]
    public void DraftLayoutLaysEachParagraphAsALineOnPagesOfTheFilesSizeInOrder()
    {
        // A page 144 points high with 36-point margins holds five 14.4-point lines.
        var paragraphs = Enumerable.Range(1, 7).Select(n => (OpenXmlElement)new Paragraph(new Run(new Text($"Line {n}")))).ToList();
        // Sizes are in twentieths of a point: a width of 8000 and a height of 2880 give 400 by 144
        // points, and margins of 720 give 36.
        paragraphs.Add(new SectionProperties(
            new PageSize { Width = 8000, Height = 2880 },
            new PageMargin { Top = 720, Bottom = 720, Left = 720, Right = 720 }));

        var result = DraftLayout.Of(DocxTests.Docx([.. paragraphs]), CancellationToken.None, words: true);

        Assert.Equal(2, result.Total);
        Assert.All(result.Pages, page => Assert.Equal((400.0, 144.0), (page.Width, page.Height)));
        Assert.Contains("width=\"400\"", result.Pages[0].Svg);
        Assert.Equal(Enumerable.Range(1, 7).Select(n => $"Line {n}"), result.Paragraphs!.Select(paragraph => paragraph.Text));
        Assert.Equal([1, 1, 1, 1, 1, 2, 2], result.Paragraphs!.Select(paragraph => paragraph.Lines.Single().Page));
        Assert.False(result.TrackedChanges);
    }
}
