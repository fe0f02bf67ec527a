using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Lornetec.HttpListener.Create.Services;

using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

/// <summary>
/// Fills a clause's <see cref="ClauseWording"/> from a Word file and back.
///
/// A file whose body holds something the wording can't show reads as read-only, with the reason.
/// Writing removes the clause's blocks and inserts the written set before the closing SectPr.
/// </summary>
public static class ClauseWordingMap
{
    public static ClauseWording Read(byte[] docx)
    {
        using var from = new MemoryStream(docx, writable: false);
        using var document = WordprocessingDocument.Open(from, isEditable: false, WordFile.Settings);

        var kinds = new List<WordingKind>();
        var paragraphs = new List<WordingParagraph>();

        foreach (var block in ClauseBlocks.Body(document))
        {
            if (block is Paragraph paragraph)
            {
                var inlines = new List<WordingInline>();
                // Paragraph properties are held as the paragraph's kind, not as an inline.
                foreach (var child in paragraph.ChildElements.Where(child => child is not ParagraphProperties))
                {
                    var inline = InlineOf(child);
                    // One inline the wording can't hold makes the whole clause read-only, named
                    // after the first one met.
                    if (inline == null)
                        return ReadOnly("it has " + Name(child) + " in its wording");
                    inlines.Add(inline);
                }
                paragraphs.Add(new WordingParagraph(KindOf(kinds, paragraph.ParagraphProperties, document), inlines, null, null));
            }
            else if (block is SdtBlock sdt
                && TagOf(sdt.SdtProperties) is { } tag && tag.StartsWith("dc-region:", StringComparison.Ordinal))
            {
                // An optional part, kept verbatim and listed on its own row rather than shown as text.
                paragraphs.Add(new WordingParagraph(-1, [], sdt.OuterXml, "Optional part: " + (AliasOf(sdt.SdtProperties) ?? tag["dc-region:".Length..])));
            }
            else
            {
                // Only paragraphs and content controls tagged "dc-region:" can be held. Anything
                // else makes the clause read-only.
                return ReadOnly("it has " + Name(block));
            }
        }

        return new ClauseWording(true, null, paragraphs, kinds);
    }

    public static byte[] Write(byte[] docx, ClauseWording wording)
    {
        using var to = new MemoryStream();
        // The copy goes into an expandable stream because an editable package can grow, and a
        // stream made over the byte array can't.
        to.Write(docx);

        using (var document = WordprocessingDocument.Open(to, isEditable: true, WordFile.Settings))
        {
            var body = document.MainDocumentPart?.Document?.Body
                ?? throw new InvalidDataException("The Word file has no body.");

            // The blocks are listed first, since removing them while enumerating the body would
            // change what is being walked.
            foreach (var block in ClauseBlocks.Body(document).ToList())
                block.Remove();

            // The closing SectPr stays last.
            var sectionProperties = body.GetFirstChild<SectionProperties>();
            var part = document.MainDocumentPart!.Document!;

            foreach (var paragraph in wording.Paragraphs)
            {
                // A paragraph carrying a Block is an optional part, restored verbatim.
                var block = paragraph.Block != null
                    ? Parsed(paragraph.Block, part, block: true)
                    : ParagraphOf(paragraph, wording.Kinds, part);

                // Without a closing SectPr, the blocks go at the end of the body, in wording
                // order.
                if (sectionProperties == null)
                    body.Append(block);
                else
                    sectionProperties.InsertBeforeSelf(block);
            }

            part.Save();
        }

        // The document is disposed before this, so its package has been written into the stream.
        return to.ToArray();
    }

    private static ClauseWording ReadOnly(string why) => new(false, why, [], []);

    /// <summary>
    /// Content controls, bookmarks and proofing marks are kept verbatim, with no text of their own.
    /// </summary>
    private static WordingInline? InlineOf(OpenXmlElement child) => child switch
    {
        Run run => TextOf(run),
        SdtRun sdt => new WordingInline(null, false, false, false, null, sdt.OuterXml, AliasOf(sdt.SdtProperties) ?? sdt.InnerText),
        BookmarkStart or BookmarkEnd or ProofError => new WordingInline(null, false, false, false, null, child.OuterXml, null),
        _ => null
    };

    private static WordingInline? TextOf(Run run)
    {
        // A character run's text, the breaks that read as new lines, and its direct formatting.
        // Anything else in the run means it can't be held as text.
        var text = new StringBuilder();
        foreach (var child in run.ChildElements)
        {
            if (child is RunProperties)
                continue;
            switch (child)
            {
                case Text textElement:
                    text.Append(textElement.Text);
                    break;
                case TabChar:
                    text.Append('\t');
                    break;
                // A text break only.
                case Break breaks when breaks.Type == null || breaks.Type.Value == BreakValues.TextWrapping:
                    text.Append('\n');
                    break;
                // Page and column breaks, and any other run child, can't be held as text.
                default:
                    return null;
            }
        }

        var formatting = run.RunProperties;
        return new WordingInline(
            text.ToString(),
            Bold: IsOn(formatting?.Bold),
            Italic: IsOn(formatting?.Italic),
            Underline: IsUnderlined(formatting),
            Run: run.OuterXml);
    }

    /// <summary>
    /// Whether this run is underlined: &lt;w:u w:val="none" /&gt; turns underlining off, and an
    /// underline without a value is on.
    /// </summary>
    private static bool IsUnderlined(RunProperties? properties)
    {
        var underline = properties?.Underline;
        return underline != null && (underline.Val == null || underline.Val.Value != UnderlineValues.None);
    }

    private static Paragraph ParagraphOf(WordingParagraph paragraph, IReadOnlyList<WordingKind> kinds, OpenXmlElement root)
    {
        var built = new Paragraph();
        // An out-of-range kind, such as -1, gives a paragraph with no properties.
        if (paragraph.Kind >= 0 && paragraph.Kind < kinds.Count
            && kinds[paragraph.Kind].Properties is { Length: > 0 } reparsed)
            built.Append(Parsed(reparsed, root));

        foreach (var inline in paragraph.Inlines)
        {
            built.Append(inline.Keep != null
                ? Parsed(inline.Keep, root)
                : RunOf(inline, root));
        }

        return built;
    }

    private static Run RunOf(WordingInline inline, OpenXmlElement root)
    {
        // The source run comes back only if nothing about it has changed.
        var source = inline.Run is { Length: > 0 } fragment
            ? (Run)Parsed(fragment, root)
            : null;

        // An unchanged run goes back as its source XML, keeping any attributes and properties the
        // wording never shows.
        if (source != null && TextOf(source) is { } existing
            && existing.Text == inline.Text
            && existing.Bold == inline.Bold && existing.Italic == inline.Italic && existing.Underline == inline.Underline)
            return source;

        var run = new Run();
        // The run is written fresh, carrying the source's character properties where it had any.
        var properties = source?.RunProperties is { } carried ? (RunProperties)carried.CloneNode(true) : new RunProperties();
        Set(properties, inline.Bold, () => properties.Bold, () => new Bold());
        Set(properties, inline.Italic, () => properties.Italic, () => new Italic());
        // Underlining is only touched when it changes, so an existing style such as double stays
        // while the run remains underlined.
        if (inline.Underline != IsUnderlined(properties))
        {
            properties.Underline?.Remove();
            if (inline.Underline)
                properties.Underline = new Underline { Val = UnderlineValues.Single };
        }
        if (properties.HasChildren)
            run.Append(properties);

        // Tabs and newlines become their own elements between the pieces of text.
        var text = inline.Text ?? "";
        var from = 0;

        // The loop runs one past the end so the last piece of text is flushed. For example,
        // "a\tb\nc" gives Text "a", TabChar, Text "b", Break, Text "c".
        for (var i = 0; i <= text.Length; i++)
        {
            var separator = i < text.Length && (text[i] == '\t' || text[i] == '\n');
            if (i < text.Length && !separator)
                continue;

            if (i > from)
            {
                run.Append(new Text(text[from..i])
                {
                    Space = text[from..i].Trim() == text[from..i] ? null : SpaceProcessingModeValues.Preserve
                });
            }
            if (i < text.Length)
                run.Append(text[i] == '\t' ? new TabChar() : new Break());
            from = i + 1;
        }

        return run;
    }

    private static void Set<T>(RunProperties properties, bool on, Func<T?> current, Func<T> make)
        where T : OnOffType
    {
        // An explicit off element is removed before an on one is added, so the properties never
        // hold two of the same kind.
        if (on == IsOn(current()))
            return;

        current()?.Remove();
        if (on)
            properties.AddChild(make());
    }

    // No val means on, which is how Word writes a bare <w:b/>.
    private static bool IsOn(OnOffType? property) => property != null && (property.Val == null || property.Val.Value);

    /// <summary>
    /// The index of the paragraph's properties among the clause's kinds, adding a new one, named
    /// after its style, where none of the existing ones match.
    /// </summary>
    private static int KindOf(List<WordingKind> kinds, ParagraphProperties? properties, WordprocessingDocument document)
    {
        var xml = properties?.OuterXml ?? "";

        // Kinds match on exact properties XML. A paragraph without properties matches on the empty
        // string, so all such paragraphs share one kind.
        var same = kinds.FindIndex(kind => kind.Properties == xml);
        if (same >= 0)
            return same;

        // Named as Word names the style, falling back to its identifier. A list paragraph names its
        // level as well, counted from one.
        var styleId = properties?.ParagraphStyleId?.Val?.Value;
        var style = styleId != null
            ? document.MainDocumentPart?.StyleDefinitionsPart?.Styles?.Elements<Style>()
                .FirstOrDefault(each => each.StyleId?.Value == styleId)?.StyleName?.Val?.Value ?? styleId
            : "Normal";
        var level = properties?.NumberingProperties?.NumberingLevelReference?.Val?.Value;
        // The level is counted from zero and level 0 gets no suffix. Level 1 reads as "(level 2)".
        var label = properties?.NumberingProperties != null
            ? style + ", numbered" + (level is > 0 ? $" (level {level + 1})" : "")
            : style;

        // Distinct properties under a label already taken get a count. With "Normal" present, the
        // next one is "Normal (2)".
        var name = kinds.Any(kind => kind.Label == label)
            ? $"{label} ({kinds.Count(kind => kind.Label.StartsWith(label, StringComparison.Ordinal)) + 1})"
            : label;

        kinds.Add(new WordingKind(name, xml));
        return kinds.Count - 1;
    }

    private static string? TagOf(SdtProperties? properties) =>
        properties?.GetFirstChild<Tag>()?.Val?.Value;

    private static string? AliasOf(SdtProperties? properties) =>
        properties?.GetFirstChild<SdtAlias>()?.Val?.Value;

    /// <summary>What to call an element the wording can't hold.</summary>
    private static string Name(OpenXmlElement element) => element switch
    {
        Table => "a table",
        SdtBlock => "a content control around paragraphs",
        Hyperlink => "a link",
        InsertedRun or DeletedRun or Inserted or Deleted => "tracked changes",
        Run run when run.Descendants<Drawing>().Any() || run.Descendants<Picture>().Any() => "a picture",
        Run run when run.Descendants<FieldChar>().Any() || run.Descendants<FieldCode>().Any() => "a field",
        Run => "something in a run it can't show",
        SimpleField => "a field",
        _ => "a " + element.LocalName + " element"
    };

    /// <summary>
    /// A fragment kept verbatim, parsed inside a host of the right kind, with the namespace
    /// declarations that the root already makes taken off it and its descendants.
    /// </summary>
    private static OpenXmlElement Parsed(string xml, OpenXmlElement root, bool block = false)
    {
        OpenXmlElement host = block ? new Body() : new Paragraph();
        // Setting InnerXml on a host of the right kind, a Body for blocks and a Paragraph for
        // inlines, yields typed elements such as Run and SdtBlock. The clone detaches the element
        // from the throwaway host.
        host.InnerXml = xml;
        var element = host.FirstChild!.CloneNode(deep: true);

        // A kept fragment's OuterXml carries the namespace declarations in scope where it was
        // read. Those the document root already makes are dropped so they aren't repeated on every
        // inserted element.
        var rooted = root.NamespaceDeclarations.ToHashSet();
        foreach (var each in element.Descendants().Prepend(element))
            foreach (var declaration in each.NamespaceDeclarations.Where(rooted.Contains).ToList())
                each.RemoveNamespaceDeclaration(declaration.Key);

        return element;
    }
}
