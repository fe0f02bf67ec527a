using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace Lornetec.HttpListener.Create.Services;

/// <summary>
/// Drafting useful names for the documents a migration moves:
/// <list type="bullet">
/// <item>the title or head of the document, when it is its own name rather
/// than a generic one left by the tool that made it;</item>
/// <item>for a PDF, the title it carries;</item>
/// <item>failing that, the file's own name,
/// "Heads_of_Terms.docx" → "Heads of Terms".</item>
/// </list>
/// </summary>
public static partial class MigrationNames
{
    /// <summary>
    /// Titles the tools leave behind by default.
    /// </summary>
    [GeneratedRegex(
        @"^(?:Microsoft Word - .*|Document\d*|Template\d*|untitled|.+\.(?:docx?|dotx?|docm|dotm|rtf|wpd))$",
        RegexOptions.IgnoreCase)]
    private static partial Regex Generic();

    /// <summary>
    /// The paragraph styles that announce a name.
    /// </summary>
    [GeneratedRegex(@"^(?:Title|Heading ?1|Subtitle)$", RegexOptions.IgnoreCase)]
    private static partial Regex HeadingStyle();

    /// <summary>
    /// Role headings that look like a document name but are boilerplate.
    /// </summary>
    [GeneratedRegex(
        @"^(?:\d+[.)]?\s*)?(?:title|subtitle|heading(?:\s*(?:\d+|one|two|three))?|definitions?(?:\s+and\s+interpretation)?|interpretation|background|recitals|parties|contents|table of contents|schedule(?:\s+\d+)?|agreed terms|operative provisions|details|general)$",
        RegexOptions.IgnoreCase)]
    private static partial Regex GenericHeading();

    /// <returns>
    /// What to call this document.
    /// </returns>
    public static string Proposed(string fileName, byte[]? word, byte[]? bytes = null)
    {
        string? fromDocument;
        if (word is not null && (fromDocument = FromDocument(word)) is not null)
            return fromDocument;

        string? fromPdf;
        // PDF is tried only when no Word bytes were given; a Word file without a usable title
        // falls straight to its file name.
        if (word is null && bytes is not null && (fromPdf = FromPdf(bytes)) is not null)
            return fromPdf;

        // Runs of hyphens, underscores and dots become one space: "Heads_of_Terms.docx" gives
        // "Heads of Terms".
        string spaced = Regex.Replace(
            Path.GetFileNameWithoutExtension(fileName), @"[-_.]+", " ").Trim();
        // "HeadsOfTerms" gives "Heads Of Terms"; "ABCDeed" stays whole, as no lower-case letter
        // precedes the D.
        spaced = Regex.Replace(spaced, @"(?<=[a-z])(?=[A-Z][a-z])", " ");
        // A name made only of separators, such as "__.docx", leaves nothing, so the file name is
        // returned as given.
        return spaced.Length == 0
            ? fileName
            : char.ToUpperInvariant(spaced[0]) + spaced[1..];
    }

    /// <summary>
    /// The value of a PDF's /Info Title, where a tool that knew what it
    /// had written set one.
    /// </summary>
    private static string? FromPdf(byte[] bytes)
    {
        // Header check before parsing; fewer than four bytes or no leading "%P" means no PDF
        // title.
        if (bytes.Length < 4 || bytes[0] != (byte)'%' || bytes[1] != (byte)'P')
            return null;

        try
        {
            using UglyToad.PdfPig.PdfDocument pdf = UglyToad.PdfPig.PdfDocument.Open(bytes);
            string? title = pdf.Information.Title?.Trim();
            return title is { Length: > 2 and <= 80 } && !Generic().IsMatch(title)
                ? title
                : null;
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            return null;
        }
    }

    /// <summary>
    /// The title a word-processing package announced for itself,
    /// failing that the first paragraph the document set in a heading
    /// style, in the document's own words.
    /// </summary>
    private static string? FromDocument(byte[] word)
    {
        try
        {
            using var document = WordprocessingDocument.Open(new MemoryStream(word, false), isEditable: false, WordFile.Settings);

            string? title = document.PackageProperties.Title?.Trim();
            if (title is { Length: > 2 and <= 80 } && !Generic().IsMatch(title) && !GenericHeading().IsMatch(title))
                return title;

            // Maps style id to name so a custom id still counts by its name; a repeated id,
            // including two empty ones, makes ToDictionary throw.
            Dictionary<string, string> styles =
                document.MainDocumentPart?.StyleDefinitionsPart?.Styles
                    ?.Elements<Style>()
                    .ToDictionary(style => style.StyleId?.Value ?? string.Empty,
                                  style => style.StyleName?.Val?.Value ?? string.Empty)
                ?? new();

            // Only paragraphs directly in the body; headings inside tables are not seen.
            foreach (Paragraph paragraph in document.MainDocumentPart?.Document?.Body?.Elements<Paragraph>()
                                              ?? Enumerable.Empty<Paragraph>())
            {
                string? style = paragraph.ParagraphProperties?.ParagraphStyleId?.Val?.Value;
                // Unstyled paragraphs are skipped; a style matches by id ("Heading1") or by name
                // ("heading 1").
                if (style is null || (!HeadingStyle().IsMatch(style) &&
                                      !HeadingStyle().IsMatch(styles.GetValueOrDefault(style, string.Empty))))
                    continue;

                string text = paragraph.InnerText.Trim();
                // Headings of the wrong length or holding «, {, [ or # are passed over for the
                // next one.
                if (text is { Length: > 2 and <= 80 } && text.IndexOfAny(['«', '{', '[', '#']) < 0)
                    return GenericHeading().IsMatch(text) ? null : text;
            }
        }
        catch (Exception e) when (e is IOException || WordFile.Unreadable(e))
        {
        }
        return null;
    }
}
