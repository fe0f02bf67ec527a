using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace Lornetec.HttpListener.Create.Services
{
    using Lornetec.HttpListener.Create.Configuration;

    /// <summary>
    /// The guidance passages a template carries in its DOCX. Each run of guidance paragraphs is
    /// wrapped in an SDT block tagged `dc-guidance:g1`, `dc-guidance:g2`, … in document order.
    /// </summary>
    public static partial class GuidanceMarks
    {
        /// <summary>The Word tag every guidance block carries, ahead of its id.</summary>
        public const string TagPrefix = "dc-guidance:";

        /// <summary>The Word alias every guidance block carries.</summary>
        public const string Title = "Drafting note";


        /// <summary>Whether a content control tag names a guidance block.</summary>
        public static bool IsGuidance(string tag)
            => tag?.StartsWith(TagPrefix, StringComparison.Ordinal) == true;

        /// <summary>
        /// Wraps every run of guidance paragraphs of the template in a block, in order, and returns
        /// the texts keyed by their id, each with the fields of the template's slots that follow the
        /// block up to the next heading.
        /// </summary>
        public static IReadOnlyList<TemplateGuidance> Mark(
            WordprocessingDocument document,
            string templateId,
            DraftingAids aids,
            Func<string, string> fieldOfSlot)
        {
            if (!(document.MainDocumentPart?.Document?.Body is Body body))
            {
                return Array.Empty<TemplateGuidance>();
            }

            // Blocks left behind by an earlier pass are unwrapped before marking again.
            Unmark(body);

            // Style ids are grouped first so a repeated id keeps its first style's name instead of
            // failing the dictionary build; a package without styles gives an empty map.
            Dictionary<string, string> names = document.MainDocumentPart.StyleDefinitionsPart?.Styles?
                .Elements<Style>()
                .Where(style => style.StyleId?.Value != null)
                .GroupBy(style => style.StyleId.Value, StringComparer.Ordinal)
                .ToDictionary(group => group.Key, group => group.First().StyleName?.Val?.Value, StringComparer.Ordinal)
                ?? new Dictionary<string, string>();

            // New blocks take ids above every existing one: with ids 3 and 7 present, the first
            // new block gets 8. With none present, numbering starts at 1.
            int nextWordId = document.MainDocumentPart.Document.Descendants<SdtId>()
                .Select(id => id.Val?.Value ?? 0).DefaultIfEmpty(0).Max() + 1;

            List<(string Id, string Text)> texts = new();
            // Marking must finish before the walk below, which finds the new blocks and needs a
            // field list for each id in texts.
            MarkContainer(body);

            Dictionary<string, List<string>> fields =
                texts.ToDictionary(text => text.Id, _ => new List<string>(), StringComparer.Ordinal);

            string mark = null;
            // The walk follows document order. Fields belong to the guidance block last passed,
            // until a heading outside any guidance block closes it.
            foreach (OpenXmlElement element in body.Descendants())
            {
                switch (element)
                {
                    // Unmark has already unwrapped every older guidance block, including a sample
                    // one, so each tag met here has an entry in fields.
                    case SdtBlock block when IsGuidance(TagOf(block)):
                        mark = TagOf(block)[TagPrefix.Length..];
                        break;

                    case Paragraph paragraph when mark != null && IsHeading(paragraph, names):
                        // A heading inside a guidance block does not end that block's fields.
                        if (!paragraph.Ancestors<SdtBlock>().Any(block => IsGuidance(TagOf(block))))
                        {
                            mark = null;
                        }
                        break;

                    // Only this template's slots count, and only those with a field. Each field is
                    // listed once, in first-seen order.
                    case SdtElement box when mark != null
                        && SlotTag.Parse(TagOf(box)) is { } slot
                        && slot.Item1 == templateId && fieldOfSlot(slot.Item2) is { } field
                        && !fields[mark].Contains(field):
                        fields[mark].Add(field);
                        break;
                }
            }

            List<TemplateGuidance> guidance = new();
            guidance.AddRange(texts.Select(text => new TemplateGuidance
            {
                Id = text.Id,
                Text = text.Text,
                Fields = fields[text.Id],
            }));
            return guidance.AsReadOnly();

            bool IsMarkedParagraph(Paragraph paragraph)
            {
                string styleId = paragraph.ParagraphProperties?.ParagraphStyleId?.Val?.Value;
                return styleId != null && aids.IsGuidance(styleId, names.GetValueOrDefault(styleId));
            }

            void WrapGroup(List<OpenXmlElement> group)
            {
                // Trimmed non-blank paragraph texts are joined by newlines: "  Note ", "" and
                // "Fill in" give "Note\nFill in".
                string text = string.Join("\n", group
                    .SelectMany(element => element is Paragraph paragraph ? [paragraph] : element.Descendants<Paragraph>())
                    .Select(paragraph => paragraph.InnerText.Trim())
                    .Where(line => line.Length > 0));

                // Nothing to show, or a group holding a drafter's content control, stays unwrapped.
                if (text.Length == 0
                    || group.Any(element => element.Descendants<SdtElement>().Any(IsSlotControl)))
                {
                    return;
                }

                // Ids count only the groups actually wrapped, so they run g1, g2, … without gaps.
                string id = $"g{texts.Count + 1}";
                SdtContentBlock content = new();
                SdtBlock block = new(
                    new SdtProperties(
                        new SdtAlias { Val = Title },
                        new Tag { Val = TagPrefix + id },
                        new SdtId { Val = nextWordId++ }),
                    content);
                // The block goes in first so it takes the group's place; once moved, the elements
                // would no longer mark that position.
                group[0].InsertBeforeSelf(block);

                foreach (OpenXmlElement element in group)
                {
                    // An element still attached to a parent cannot be appended elsewhere, so it is
                    // detached first.
                    element.Remove();
                    content.Append(element);
                }

                texts.Add((id, text));
            }

            void MarkContainer(OpenXmlElement container)
            {
                List<OpenXmlElement> group = new();
                // This is a snapshot, because wrapping moves children while the loop runs.
                foreach (OpenXmlElement child in container.ChildElements.ToList())
                {
                    // A table joins a group only if it has at least one non-blank paragraph and
                    // all such paragraphs are guidance. Blank paragraphs are ignored.
                    bool marked = child switch
                    {
                        Paragraph paragraph => IsMarkedParagraph(paragraph),
                        Table table => table.Descendants<Paragraph>()
                            .Where(p => p.InnerText.Trim().Length > 0)
                            .ToList() is { Count: > 0 } lines && lines.All(IsMarkedParagraph),
                        _ => false,
                    };

                    if (marked)
                    {
                        group.Add(child);
                        continue;
                    }

                    if (group.Count > 0)
                    {
                        WrapGroup(group);
                    }
                    group = new List<OpenXmlElement>();

                    // Each cell of an unmarked table is searched on its own, so a group never
                    // spans cells.
                    if (child is Table nested)
                    {
                        foreach (TableCell cell in nested.Elements<TableRow>()
                            .SelectMany(row => row.Elements<TableCell>()).ToList())
                        {
                            MarkContainer(cell);
                        }
                    }
                    else if (child is SdtBlock box
                        && !SlotTag.Parse(TagOf(box)).HasValue
                        && box.SdtContentBlock is { } content)
                    {
                        MarkContainer(content);
                    }
                }

                if (group.Count > 0)
                {
                    WrapGroup(group);
                }
            }
        }

        /// <summary>
        /// A copy of the package's bytes with `text` in an italic paragraph ahead of its first
        /// block, wrapped in a guidance block tagged `dc-guidance:sample`.
        /// </summary>
        public static byte[] WithNoteAtTop(byte[] docx, string text)
        {
            using MemoryStream stream = new();
            stream.Write(docx);

            using (WordprocessingDocument document = WordprocessingDocument.Open(stream, isEditable: true))
            {
                Body body = document.MainDocumentPart.Document.Body;
                int nextWordId = body.Descendants<SdtId>()
                    .Select(id => id.Val?.Value ?? 0).DefaultIfEmpty(0).Max() + 1;

                Paragraph note = new(new Run(
                    new RunProperties(new Italic()),
                    new Text(text)));
                // A later Mark unwraps this block and leaves the unstyled note paragraph in place
                // as plain content.
                body.PrependChild(new SdtBlock(
                    new SdtProperties(
                        new SdtAlias { Val = Title },
                        new Tag { Val = $"{TagPrefix}sample" },
                        new SdtId { Val = nextWordId }),
                    new SdtContentBlock(note)));

                document.MainDocumentPart.Document.Save();
            }

            // The bytes are read after the package is closed, so every changed part has been
            // written to the stream.
            return stream.ToArray();
        }

        /// <summary>Remove every guidance block from the body, together with what it wrapped.</summary>
        /// <returns>The number of guidance blocks removed.</returns>
        public static int Remove(WordprocessingDocument document)
        {
            if (!(document.MainDocumentPart?.Document?.Body is Body body))
            {
                return 0;
            }

            // Blocks nested in another guidance block are removed with it, but still count in the
            // total.
            List<SdtBlock> blocks = body.Descendants<SdtBlock>()
                .Where(block => IsGuidance(TagOf(block)))
                .ToList();

            foreach (SdtBlock block in blocks)
            {
                OpenXmlElement parent = block.Parent;
                block.Remove();
                // A table cell must hold at least one block-level element; an empty paragraph keeps
                // it well formed.
                if (parent is TableCell cell
                    && !cell.Elements<Paragraph>().Any()
                    && !cell.Elements<Table>().Any()
                    && !cell.Elements<SdtBlock>().Any())
                {
                    cell.Append(new Paragraph());
                }
            }

            return blocks.Count;
        }

        private static void Unmark(Body body)
        {
            foreach (SdtBlock block in body.Descendants<SdtBlock>()
                .Where(block => IsGuidance(TagOf(block))).ToList())
            {
                // The block's content takes its place whole; the wrapper itself goes.
                foreach (OpenXmlElement child in block.SdtContentBlock?.ChildElements.ToList()
                    ?? new List<OpenXmlElement>())
                {
                    child.Remove();
                    block.InsertBeforeSelf(child);
                }
                block.Remove();
            }
        }

        /// <summary>The tag a content control carries.</summary>
        private static string TagOf(SdtElement sdt) => sdt.SdtProperties?.GetFirstChild<Tag>()?.Val?.Value;

        /// <summary>Whether a content control is one of the drafter's slots.</summary>
        private static bool IsSlotControl(SdtElement sdt) => SlotTag.Parse(TagOf(sdt)) is not null;

        /// <summary>
        /// Whether a paragraph is a heading — by its outline level, or by a paragraph style whose
        /// id or name says heading or title.
        /// </summary>
        private static bool IsHeading(Paragraph paragraph, IReadOnlyDictionary<string, string> names)
        {
            // Any outline level marks a heading, whatever its value.
            if (paragraph.ParagraphProperties?.OutlineLevel != null)
            {
                return true;
            }

            string styleId = paragraph.ParagraphProperties?.ParagraphStyleId?.Val?.Value;
            if (styleId == null)
            {
                return false;
            }

            // A style without a name is matched by its id alone.
            string name = names.GetValueOrDefault(styleId) ?? styleId;
            return styleId.Contains("Heading", StringComparison.OrdinalIgnoreCase)
                || name.Contains("heading", StringComparison.OrdinalIgnoreCase)
                || styleId.Contains("Title", StringComparison.OrdinalIgnoreCase)
                || name.Contains("title", StringComparison.OrdinalIgnoreCase);
        }
    }
}
