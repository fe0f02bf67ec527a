using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Lornetec.HttpListener.Create.Configuration;

namespace Lornetec.HttpListener.Create.Services;

/// <summary>
/// A specimen agreement built on a template. It has a title, headings in the template's
/// heading styles where it has them, placeholders in each of the configured marks, a tagged
/// drafting instruction and a signature block. Nobody's matter is in it.
/// </summary>
public static class HouseStyleSpecimen
{
    /// <summary>
    /// What the specimen's drafting instruction is tagged as.
    /// </summary>
    public const string NoteTag = "dc-guidance:specimen";

    /// <summary>
    /// Four labels, one per placeholder line. The last is kept back for the square-bracket line, so
    /// the configured marks only ever fill the first three.
    /// </summary>
    private static readonly string[] Labels = ["Client name", "Matter number", "Settlement date", "Property address"];

    /// <summary>
    /// Builds the specimen on <paramref name="template"/> and keeps the section the template
    /// ends with. A title or heading whose style the template lacks is written bold instead.
    /// </summary>
    public static Specimen Build(byte[] template, System.Globalization.CultureInfo culture,
        DraftingAids aids, DateTimeOffset now)
    {
        // The template is copied into an expandable stream so the package can grow while it is
        // edited. The caller's array is never written to.
        using var work = new MemoryStream();
        work.Write(template);
        var placeholders = new List<string>();

        // The document must be disposed before the stream is read at the end. The package is
        // flushed to the stream on close, so reading inside this block would give incomplete
        // bytes.
        using (var document = WordprocessingDocument.Open(work, true))
        {
            var main = document.MainDocumentPart ?? throw new InvalidDataException("The template has no body.");
            var body = main.Document?.Body ?? throw new InvalidDataException("The template has no body.");
            var styles = main.StyleDefinitionsPart?.Styles;

            // Matches a paragraph style by its id or by its display name, ignoring case. It
            // returns the id of the first match in the order the styles part lists them. It
            // returns null when the template has no styles part or no match.
            string? StyleId(params string[] names)
            {
                if (styles is null) return null;
                return styles.Elements<Style>()
                    .FirstOrDefault(style => style.Type?.Value == StyleValues.Paragraph
                        && names.Any(name => string.Equals(style.StyleId?.Value, name,
                                   StringComparison.OrdinalIgnoreCase)
                            || string.Equals(style.StyleName?.Val?.Value, name,
                                   StringComparison.OrdinalIgnoreCase)))?.StyleId?.Value;
            }

            // A single-name form, so it can be passed as a method group to Select below. The
            // params form does not fit Func<string, string?>.
            string? Styled(string name) => StyleId(name);

            // The section the sample template ends with stays last, where its settings live.
            var closing = body.Elements<SectionProperties>().LastOrDefault()?.CloneNode(true);
            // This also removes the template's own section properties. That is why they were
            // cloned first and are appended again at the end.
            body.RemoveAllChildren();
            var title = Styled("Title");
            // Both the style id and the built-in display name are tried, since a template may
            // match on either.
            var heading = StyleId("Heading1", "heading 1");
            var subhead = StyleId("Heading2", "heading 2");
            // Day, full month name in the culture's language, and four-digit year. The same text
            // is used in the Dated line and in the price clause.
            var date = now.ToString("d MMMM yyyy", culture);

            static Paragraph BuildParagraph(string? style, string text, bool bold = false)
            {
                // Preserve keeps leading and trailing spaces. The single-space paragraph in the
                // signature block depends on it.
                var run = new Run(new Text(text) { Space = SpaceProcessingModeValues.Preserve });
                // Run properties must come before the text in a run, so they are prepended.
                if (bold) run.PrependChild(new RunProperties(new Bold()));
                var paragraph = new Paragraph(run);
                // Paragraph properties must likewise be the paragraph's first child.
                if (style is not null)
                    paragraph.PrependChild(new ParagraphProperties(new ParagraphStyleId { Val = style }));
                return paragraph;
            }

            body.Append(
                BuildParagraph(title, "SPECIMEN AGREEMENT", bold: title is null),
                BuildParagraph(null, $"Dated {date}"),
                BuildParagraph(heading, "Parties", bold: heading is null),
                BuildParagraph(null, "(1)  Smith Pty Ltd ACN 123 456 789 of 1 Example Street, Sydney NSW 2000 (Seller)"),
                BuildParagraph(null, "(2)  Jones Holdings Pty Ltd ACN 987 654 321 of 2 Sample Road, Melbourne VIC 3000 (Buyer)"),
                BuildParagraph(heading, "Sale and purchase", bold: heading is null),
                BuildParagraph(subhead, "Price", bold: subhead is null),
                BuildParagraph(null, $"The Buyer must pay the price to the Seller on or before {date}."),
                BuildParagraph(subhead, "Details to complete", bold: subhead is null));

            // An empty configured list falls back to the defaults rather than producing no
            // placeholder lines.
            IReadOnlyList<PlaceholderMarks> marks = aids.Placeholders.Count > 0
                ? aids.Placeholders
                : DraftingAids.Default.Placeholders;
            var index = 0;
            // At most three marks are used, one label each, in configured order, and any further
            // marks are ignored. index tracks the label for the current mark.
            foreach (var mark in marks.Take(Labels.Length - 1))
            {
                // A mark with Open "[" and Close "]" gives "[Client name]". Each text is recorded
                // in the order it is written.
                var text = mark.Open + Labels[index++] + mark.Close;
                placeholders.Add(text);
                body.Append(BuildParagraph(null, $"The {Labels[index - 1].ToLowerInvariant()} is {text}."));
            }
            // A square-bracket placeholder is always present. If no mark written above is "[" and
            // "]", the last label is written in brackets.
            if (!marks.Take(Labels.Length - 1).Any(mark => mark is { Open: "[", Close: "]" }))
            {
                placeholders.Add($"[{Labels[^1]}]");
                body.Append(BuildParagraph(null, $"The {Labels[^1].ToLowerInvariant()} is [{Labels[^1]}]."));
            }

            IReadOnlyList<string> guidance = aids.GuidanceStyles.Count > 0
                ? aids.GuidanceStyles
                : DraftingAids.Default.GuidanceStyles;
            // The first guidance style, in configured order, that the template defines.
            var tagged = guidance.Select(Styled).FirstOrDefault(style => style is not null);
            // A paragraph marked as a drafting instruction: it takes the first guidance style
            // the template has, and italic grey text stands in when it has none of them.
            var note = BuildParagraph(tagged, "Drafting note: delete this clause if the sale is unconditional.");
            if (tagged is null)
            {
                // BuildParagraph always makes exactly one run, so this is never null.
                var runOfNote = note.GetFirstChild<Run>()!;
                // The colour is given as hex without a leading hash.
                runOfNote.PrependChild(new RunProperties(new Italic(), new Color { Val = "6B7280" }));
            }
            // The tag is what identifies the note. Id 1 is the only content-control id written
            // here, since this is the sole control.
            body.Append(new SdtBlock(
                new SdtProperties(new Tag { Val = NoteTag }, new SdtId { Val = 1 }),
                new SdtContentBlock(note)));

            body.Append(
                BuildParagraph(heading, "Execution", bold: heading is null),
                BuildParagraph(null, "Executed as an agreement."),
                BuildParagraph(null, "Signed by Smith Pty Ltd ACN 123 456 789 in accordance with section 127 of the Corporations Act 2001 (Cth):"),
                BuildParagraph(null, " "),
                BuildParagraph(null, "..............................................          .............................................."),
                BuildParagraph(null, "Signature of director                                  Signature of director/company secretary"));

            // Section properties must be the body's last child to apply to the final section.
            if (closing is not null) body.Append(closing);
            // Saves the edited part into the package before the using block closes it.
            main.Document!.Save();
        }

        // Read after the document is disposed, so the bytes are the complete package.
        return new Specimen(work.ToArray(), placeholders);
    }
}

/// <summary>
/// <param name="Docx">The specimen's .docx bytes.</param>
/// <param name="Questions">Every placeholder the specimen left unanswered, in document order.</param>
/// </summary>
public sealed record Specimen(byte[] Docx, IReadOnlyList<string> Questions);
