using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace Lornetec.HttpListener.Create.Services;

/// <summary>
/// Deterministic WordprocessingML passes for a clause library that is inserted into a
/// larger document later.
/// <para>
/// When a template inserts a clause from this library, the surrounding template already
/// decides things a clause must not decide for itself:
/// </para>
/// <list type="bullet">
/// <item><description>
/// the <b>numbering</b>, because the heading or paragraph above carries it -- so a number
/// typed into the clause, or a numbering list inside it, would number the clause twice;
/// </description></item>
/// <item><description>
/// the <b>body text and the headings</b> inside the clause, because they take their
/// formatting from the template rather than from the clause that was authored.
/// </description></item>
/// </list>
/// <para>
/// This pass strips the numbering at the source, and gives the clause's paragraphs the
/// clause styles in place of the ones they were authored with.
/// </para>
/// </summary>
public static partial class ClauseBankShaping
{
    // A number typed at the front of a heading: "Clause 16.3 ", "16.3.2 " or "(a) ".
    [GeneratedRegex(@"^\s*(?:(?:clause|article|section)\s+)?(?:\d+(?:\.\d+)*\.?|\(\s*[a-z]{1,3}\s*\)|\(?\d+\))\s+", RegexOptions.IgnoreCase)]
    private static partial Regex TypedNumber();

    // The document's own name for a heading several styles down.
    //  -> "^heading\s*([1-9])$"
    [GeneratedRegex(@"^heading\s*([1-9])$", RegexOptions.IgnoreCase)]
    private static partial Regex HeadingStyleName();

    /// <summary>The title for a clause filed in the library.</summary>
    /// <param name="text">The text of the clause's first paragraph.</param>
    /// <returns>That text with the number typed at its front taken off.</returns>
    public static string WithoutTypedNumber(string text) => TypedNumber().Replace(text, string.Empty, 1).Trim();

    /// <summary>
    /// Shapes a clause for a host template to place: strips what the template supplies and
    /// gives the clause's paragraphs the clause styles.
    /// </summary>
    /// <param name="docx">The clause, as WordprocessingML.</param>
    /// <param name="startsWithHeading">
    /// Whether the clause's first paragraph is a heading the document taxonomy says it is.
    /// </param>
    /// <returns>The shaped clause and what was done, for the history of the library.</returns>
    public static Shaped Shape(byte[] docx, bool startsWithHeading)
    {
        var changes = new List<string>();

        // A MemoryStream made over the caller's array could not grow as the package is rewritten.
        // Writing into an empty one gives an expandable copy and leaves the caller's array
        // untouched.
        using var stream = new MemoryStream();
        stream.Write(docx);

        using (var word = WordprocessingDocument.Open(stream, true, WordFile.Settings))
        {
            MainDocumentPart main = word.MainDocumentPart
                ?? throw new InvalidDataException("The Word file has no body.");
            Body body = main.Document?.Body
                ?? throw new InvalidDataException("The Word file has no body.");

            // Section breaks inside the clause. The body's own final section properties
            // stay; every other one is taken out.
            Count(changes,
                Remove(body.Descendants<SectionProperties>().Where(section => section.Parent is not Body)),
                "section break", "section breaks", "taken out");

            // Pictures and shapes.
            Count(changes, RemovePictures(body), "picture or shape", "pictures or shapes", "taken out");

            // Footnotes and endnotes: the references go, and the note's text with them.
            Count(changes,
                Remove(body.Descendants<FootnoteReference>().Cast<OpenXmlElement>()
                    .Concat(body.Descendants<EndnoteReference>())),
                "footnote", "footnotes", "taken out; the note's text was not kept");

            // Comment anchors and references.
            Remove(body.Descendants<CommentRangeStart>().Cast<OpenXmlElement>()
                .Concat((IEnumerable<OpenXmlElement>)body.Descendants<CommentRangeEnd>())
                .Concat((IEnumerable<OpenXmlElement>)body.Descendants<CommentReference>()));

            // Links to an address keep their text and lose the link.
            Count(changes, Unlink(body), "link to an address", "links to addresses", "kept as plain text");

            // Styles appended later by ClauseStyles are not in this dictionary, so heading
            // detection sees only the document's own definitions.
            IReadOnlyDictionary<string, Style> styles = StylesById(main);
            WordNumbering numbering = WordNumbering.Of(word);

            // List numbering comes off every paragraph; a list paragraph that is not a
            // heading becomes a clause item.
            int listItems = 0;
            bool nested = false;
            // The paragraphs are listed first, since restyling may add properties elements while
            // the tree is walked.
            foreach (Paragraph paragraph in body.Descendants<Paragraph>().ToList())
            {
                // The level is read first because the next line takes the paragraph's numbering
                // properties away.
                int? level = numbering.ListLevel(paragraph);

                paragraph.ParagraphProperties?.NumberingProperties?.Remove();

                // A list paragraph that is a heading is left to the pass below.
                if (level.HasValue && IsHeading(paragraph, styles) is null)
                {
                    // List paragraphs that are headings keep their style here.
                    SetStyle(paragraph, "ClauseItem");
                    listItems++;
                    // Any level below the top marks the list as nested. Every item gets the same
                    // style, so the levels are flattened.
                    nested |= level > 0;
                }
            }

            if (listItems > 0)
            {
                changes.Add(
                    Plural(listItems, "list paragraph", "list paragraphs") + " became clause items, "
                    + "numbered or lettered by the template that places the clause"
                    + (nested ? "; the list's deeper levels are one level now" : ""));
            }

            // The clause's own parts. A paragraph the list pass restyled as a clause item
            // keeps that style.
            List<Paragraph> paragraphs = body.Elements<Paragraph>().ToList();
            int restyled = 0;
            bool headingNumberTaken = false;

            for (int index = 0; index < paragraphs.Count; index++)
            {
                Paragraph paragraph = paragraphs[index];
                // The style is read before any restyling in this loop, so ClauseItem here can only
                // come from the list pass.
                string? style = paragraph.ParagraphProperties?.ParagraphStyleId?.Val?.Value;

                // This takes the first paragraph directly in the body, even one the list pass made
                // a clause item.
                if (index == 0 && startsWithHeading)
                {
                    // The first paragraph is the clause's heading. The template that places
                    // the clause numbers it, so a number typed in front of it is taken off.
                    SetStyle(paragraph, "ClauseHeading");

                    if (StripTypedNumber(paragraph))
                    {
                        headingNumberTaken = true;
                    }
                }
                else if (style != "ClauseItem" && IsHeading(paragraph, styles) is not null)
                {
                    // A sub-heading, found from its own outline level or its style chain, becomes
                    // plain clause text.
                    SetStyle(paragraph, "ClauseText");

                    // A sub-heading inside the clause is written as clause text, without
                    // its outline level.
                    paragraph.ParagraphProperties?.OutlineLevel?.Remove();
                    // Only sub-headings are counted; plain paragraphs restyled as clause text
                    // below are not reported.
                    restyled++;
                }
                else if (style != "ClauseItem" && (style is null || styles.GetValueOrDefault(style)?.Default?.Value is true))
                {
                    // A paragraph with no style or the document's default paragraph style
                    // becomes clause text; a deliberately chosen style is kept.
                    SetStyle(paragraph, "ClauseText");
                }
            }

            if (headingNumberTaken)
            {
                changes.Add("the number typed before the heading was taken out: the template that places the clause numbers it");
            }

            if (restyled > 0)
            {
                changes.Add(Plural(restyled, "sub-heading", "sub-headings") + " written as clause text");
            }

            // The clause styles are defined in the clause, and its own numbering
            // definitions go: the template numbers what it places.
            ClauseStyles(main);

            if (main.NumberingDefinitionsPart is { } numberingDefinitions)
            {
                // The part is deleted only after the list pass has read levels from it.
                main.DeletePart(numberingDefinitions);
            }

            main.Document.Save();
        }

        // This is read only after the document is disposed at the end of the block above, which
        // writes the edited package into the stream.
        return new Shaped(stream.ToArray(), changes);
    }

    /// <summary>The heading level a paragraph declares, or <see langword="null"/>.</summary>
    /// <param name="paragraph">The paragraph.</param>
    /// <param name="styles">The document's styles by id.</param>
    public static int? IsHeading(Paragraph paragraph, IReadOnlyDictionary<string, Style> styles)
    {
        // A paragraph's own outline level wins over its style. Levels 0 to 8 are headings 1 to 9,
        // so outline level 2 gives 3. Level 9 is body text and returns null even if the style says
        // heading.
        if (paragraph.ParagraphProperties?.OutlineLevel?.Val?.Value is { } level)
        {
            return level < 9 ? level + 1 : null;
        }

        // This guards against a basedOn chain that loops back on itself; a repeated id ends the
        // walk with null.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        string? id = paragraph.ParagraphProperties?.ParagraphStyleId?.Val?.Value;

        while (id is not null && seen.Add(id))
        {
            if (!styles.TryGetValue(id, out Style? style))
            {
                // A style id the styles part does not define is judged by the id alone, so
                // "Heading2" still counts as level 2. The group is one digit from 1 to 9, so the
                // parse cannot fail.
                return HeadingStyleName().Match(id) is { Success: true } name
                    ? int.Parse(name.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture)
                    : null;
            }

            if (style.StyleParagraphProperties?.OutlineLevel?.Val?.Value is { } styleLevel)
            {
                return styleLevel < 9 ? styleLevel + 1 : null;
            }

            if (HeadingStyleName().Match(style.StyleName?.Val?.Value ?? id) is { Success: true } match)
            {
                return int.Parse(match.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
            }

            // Nothing here marks a heading, so the style this one is based on is tried. The first
            // level found on the way up wins.
            id = style.BasedOn?.Val?.Value;
        }

        return null;
    }

    /// <summary>The document's own styles, by id.</summary>
    /// <param name="main">The document's main part.</param>
    public static IReadOnlyDictionary<string, Style> StylesById(MainDocumentPart main) =>
        ((IEnumerable<Style>?)main.StyleDefinitionsPart?.Styles?.Elements<Style>())?
            .Where(style => style.StyleId?.Value is not null)
            .GroupBy(style => style.StyleId!.Value!, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.Ordinal)
        ?? new Dictionary<string, Style>(StringComparer.Ordinal);

    /// <summary>Takes elements out, and reports how many.</summary>
    /// <param name="elements">What to take out.</param>
    private static int Remove(IEnumerable<OpenXmlElement> elements)
    {
        // The elements are listed first, because removing them while enumerating descendants would
        // change the tree under the enumeration.
        List<OpenXmlElement> removed = elements.ToList();

        foreach (OpenXmlElement element in removed)
        {
            element.Remove();
        }

        return removed.Count;
    }

    /// <summary>
    /// Takes out every drawing, picture, embedded object and alternate content in the body,
    /// counting only the outermost of those nested in one another.
    /// </summary>
    /// <param name="body">The document body being edited.</param>
    private static int RemovePictures(Body body)
    {
        // Alternate content is removed whole, whatever its choices hold.
        List<OpenXmlElement> found = body.Descendants<Drawing>().Cast<OpenXmlElement>()
            .Concat((IEnumerable<OpenXmlElement>)body.Descendants<Picture>())
            .Concat((IEnumerable<OpenXmlElement>)body.Descendants<EmbeddedObject>())
            .Concat((IEnumerable<OpenXmlElement>)body.Descendants<AlternateContent>())
            .ToList();

        // The outermost of each only: removing it takes whatever is nested inside along
        // with it.
        List<OpenXmlElement> outermost = found
            .Where(element => !element.Ancestors().Any(found.Contains))
            .ToList();

        foreach (OpenXmlElement element in outermost)
        {
            element.Remove();
        }

        // Only the outermost are counted, so a drawing inside alternate content counts once.
        return outermost.Count;
    }

    /// <summary>Keeps a link's text and takes the link itself away.</summary>
    /// <param name="body">The document body being edited.</param>
    private static int Unlink(Body body)
    {
        // Only links that carry a relationship id are unlinked; a link that only names an anchor
        // has no id and stays.
        List<Hyperlink> links = body.Descendants<Hyperlink>()
            .Where(link => link.Id?.Value is not null)
            .ToList();

        foreach (Hyperlink link in links)
        {
            foreach (OpenXmlElement child in link.ChildElements.ToList())
            {
                child.Remove();
                // A child must leave the link before it can be inserted elsewhere. Taking the
                // children in order and inserting each before the link keeps the runs in their
                // original order.
                link.InsertBeforeSelf(child);
            }

            link.Remove();
        }

        return links.Count;
    }

    /// <summary>Takes the number a heading has typed at its front off the paragraph itself.</summary>
    /// <param name="paragraph">The heading paragraph.</param>
    /// <returns>Whether the paragraph had a number typed in.</returns>
    private static bool StripTypedNumber(Paragraph paragraph)
    {
        // Only the first text with visible characters is examined. A number split across texts, or
        // whose following space sits in the next text, does not match and is left.
        Text? first = paragraph.Descendants<Text>().FirstOrDefault(text => text.Text.Trim().Length > 0);

        if (first is null || !TypedNumber().IsMatch(first.Text))
        {
            return false;
        }

        // One match at the start is replaced, and the whitespace after the number goes with it, so
        // "16.3 Scope" becomes "Scope".
        first.Text = TypedNumber().Replace(first.Text, string.Empty, 1);
        return true;
    }

    /// <summary>Sets a paragraph's paragraph style, adding the properties element a paragraph may lack.</summary>
    /// <param name="paragraph">The paragraph.</param>
    /// <param name="styleId">The style id.</param>
    private static void SetStyle(Paragraph paragraph, string styleId)
    {
        // When the paragraph has no properties element, the ??= attaches a new one to it.
        ParagraphProperties properties = paragraph.ParagraphProperties ??= new ParagraphProperties();

        if (properties.ParagraphStyleId is { } existing)
        {
            existing.Val = styleId;
        }
        else
        {
            // The style id must be the first child of the paragraph properties, so it is prepended
            // rather than appended.
            properties.PrependChild(new ParagraphStyleId { Val = styleId });
        }
    }

    /// <summary>The styles a clause's remaining paragraphs name, defined in the clause's own <c>styles.xml</c>.</summary>
    /// <param name="main">The document's main part.</param>
    /// <remarks>
    /// A style the clause already defines under one of these ids is kept as it is.
    /// </remarks>
    private static void ClauseStyles(MainDocumentPart main)
    {
        StyleDefinitionsPart styles = main.StyleDefinitionsPart
            ?? main.AddNewPart<StyleDefinitionsPart>();

        styles.Styles ??= new Styles();

        // Numbering belongs to the template that places the clause, so none is kept in
        // the styles either.
        foreach (NumberingProperties numbering in styles.Styles.Descendants<NumberingProperties>().ToList())
        {
            // The numbering definitions part is deleted after this, so numbering left on a style
            // would point at definitions that are gone.
            numbering.Remove();
        }

        HashSet<string> defined = styles.Styles.Elements<Style>()
            .Select(style => style.StyleId?.Value)
            .OfType<string>()
            .ToHashSet(StringComparer.Ordinal);

        // This is the style id marked default for paragraphs. When there is none, the clause
        // styles are based on nothing.
        string? normal = styles.Styles.Elements<Style>()
            .FirstOrDefault(style => style.Type?.Value == StyleValues.Paragraph && style.Default?.Value is true)?
            .StyleId?.Value;

        if (!defined.Contains("ClauseText"))
        {
            styles.Styles.Append(CreateStyle("ClauseText", "Clause Text", normal));
        }

        if (!defined.Contains("ClauseHeading"))
        {
            // The heading is based on the default style, not on ClauseText, and keeps with the
            // next paragraph.
            Style heading = CreateStyle("ClauseHeading", "Clause Heading", normal, new KeepNext());
            // Run properties follow paragraph properties in a style, so they are appended after
            // CreateStyle has added its own.
            heading.Append(new StyleRunProperties(new Bold()));
            styles.Styles.Append(heading);
        }

        // An indent of 709 twentieths of a point is about 1.25 cm. The style is based on
        // ClauseText, so an item takes the text's other formatting.
        if (!defined.Contains("ClauseItem"))
        {
            // Indented a little from the clause text, so an item reads apart from it; the
            // template that places the clause owns the number.
            styles.Styles.Append(
                CreateStyle("ClauseItem", "Clause Item", "ClauseText",
                    new Indentation { Left = "709" }));
        }

        styles.Styles.Save();
    }

    /// <summary>Counts what a pass did, for the history.</summary>
    /// <param name="changes">The history being built.</param>
    /// <param name="count">What was done.</param>
    /// <param name="one">For one.</param>
    /// <param name="many">For more than one.</param>
    /// <param name="done">What was done to them.</param>
    private static void Count(List<string> changes, int count, string one, string many, string done)
    {
        // A pass that did nothing leaves no entry in the history.
        if (count > 0)
        {
            changes.Add(Plural(count, one, many) + " " + done);
        }
    }

    /// <summary>Writes "2 small blue things" and "1 small blue thing" the same way every time.</summary>
    /// <param name="count">How many of them there are.</param>
    /// <param name="one">The singular.</param>
    /// <param name="many">The plural.</param>
    private static string Plural(int count, string one, string many) =>
        count == 1 ? "1 " + one : $"{count} {many}";

    /// <summary>How a clause's own paragraph style is declared in WordprocessingML.</summary>
    /// <param name="id">The style's id.</param>
    /// <param name="name">The name Word shows for it.</param>
    /// <param name="basedOn">The style it is based on, if any.</param>
    /// <param name="properties">Any paragraph properties the style sets on every paragraph it names.</param>
    internal static Style CreateStyle(string id, string name, string? basedOn, params OpenXmlElement[] properties)
    {
        var style = new Style(new StyleName { Val = name })
        {
            Type = StyleValues.Paragraph,
            StyleId = id,
            CustomStyle = true,
        };

        if (basedOn is not null)
        {
            style.Append(new BasedOn { Val = basedOn });
        }

        // Children follow the schema order of a style: name, basedOn, qFormat, then paragraph
        // properties.
        style.Append(new PrimaryStyle());

        if (properties.Length > 0)
        {
            style.Append(new StyleParagraphProperties(properties));
        }

        return style;
    }

    /// <summary>The outcome of shaping a clause.</summary>
    /// <param name="Docx">The shaped clause, as WordprocessingML.</param>
    /// <param name="Changes">What was done to it, for the clause's history.</param>
    public sealed record Shaped(byte[] Docx, IReadOnlyList<string> Changes);
}
