/*
 * Splits a Word clause document into entries at headings of the level in context.Split.Level.
 * Heading depth comes from ClauseBankShaping.IsHeading and the style map. Top-level body elements
 * are walked in order while at most one section (name, category, blocks) is kept open. A non-blank
 * heading at or above the split level first closes that section through the local Close. A
 * shallower heading becomes the group, used as the category of later sections, and a heading at
 * the split level opens a new section. Text outside any section is counted as dropped, and
 * sections with nothing in them are counted as empty. The depth of every non-blank heading is also
 * returned, sorted and without duplicates.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

using Lornetec.HttpListener.Create.Extensibility;

namespace Lornetec.HttpListener.Create.Services
{
    /// <summary>A clause document split at headings of the chosen level; headings above that
    /// level become the category of the clauses that follow. Text that is not under such a
    /// heading is left out and counted.</summary>
    public sealed class HeadingClauseBank : IClauseBankImporter
    {
        public const string ReaderId = "headings";

        public string Id => ReaderId;

        public string Label => "A clause document, split by heading";

        public bool CanRead(string fileName, ReadOnlySpan<byte> head) =>
            WordFile.Is(fileName, head);

        public ClauseBankResult Read(Stream source, ClauseBankContext context)
        {
            byte[] file;

            using (var copy = new MemoryStream())
            {
                source.CopyTo(copy);
                file = copy.ToArray();
            }

            using var reader = new MemoryStream(file, writable: false);
            using var word = WordprocessingDocument.Open(reader, isEditable: false, WordFile.Settings);

            var main = word.MainDocumentPart;
            var body = main?.Document?.Body
                ?? throw new InvalidDataException("The Word file has no body.");

            // Smaller numbers are higher headings. With level 2, a level 1 heading sets the group,
            // a level 2 heading starts a clause, and a level 3 heading is kept as ordinary content
            // of the open clause.
            var level = context.Split.Level;
            var styles = ClauseBankShaping.StylesById(main);
            var headingLevels = new SortedSet<int>();
            var entries = new List<ClauseBankEntry>();
            var notes = new List<string>();

            (string Name, string? Category, List<OpenXmlElement> Blocks)? open = null;
            // The group outlives Close and changes only at the next heading above the split level.
            string? group = null;
            var dropped = 0;
            var empty = 0;

            // Closes the open section into an entry. A heading left holding nothing is skipped
            // rather than offered as a clause with no text in it.
            void Close()
            {
                // With no open section, Close does nothing. This is why the first split heading
                // and the final call are both harmless.
                if (open is not var (name, category, blocks))
                {
                    return;
                }

                // The heading is always the first block of a section (see where open is set), so
                // Skip(1) removes exactly the heading.
                var kept = context.Split.KeepHeading
                    ? blocks
                    : blocks.Skip(1).ToList();

                // Name can be empty when WithoutTypedNumber leaves nothing of the heading text.
                // That section is then counted as empty instead of becoming a clause.
                if (string.IsNullOrEmpty(name) || !kept.Any(
                        block => block.InnerText.Trim().Length > 0 || block is Table))
                {
                    empty++;
                    open = null;
                    return;
                }

                entries.Add(new ClauseBankEntry
                {
                    Name = name,
                    Category = category,
                    Docx = ClauseBankFiles.Of(
                        kept,
                        main.StyleDefinitionsPart?.Styles,
                        main.NumberingDefinitionsPart?.Numbering),
                    StartsWithHeading = context.Split.KeepHeading,
                });

                open = null;
            }

            foreach (var element in body.ChildElements.Where(
                        element => element is not SectionProperties))
            {
                // Only paragraphs can be headings, so tables and other blocks always go to the
                // open section.
                var depth = element is Paragraph paragraph
                    ? ClauseBankShaping.IsHeading(paragraph, styles)
                    : null;

                if (depth is { } heading)
                {
                    // Blank headings are neither recorded nor used to split. They fall through and
                    // join the open section.
                    if (element.InnerText.Trim().Length > 0)
                    {
                        headingLevels.Add(heading);
                    }

                    if (heading <= level && element.InnerText.Trim().Length > 0)
                    {
                        // Closing before the new heading is handled keeps each section's blocks
                        // limited to the text between its heading and the next one.
                        Close();

                        var text = ClauseBankShaping.WithoutTypedNumber(element.InnerText);

                        if (heading < level)
                        {
                            // A heading above the split level groups the sections that follow it.
                            group = text.Length > 0 ? text : null;
                            continue;
                        }

                        open = (text, group, new List<OpenXmlElement> { element });
                        continue;
                    }
                }

                // The tuple is a value, but its Blocks list is a shared reference, so this Add
                // reaches the open section.
                if (open is { } section)
                {
                    section.Blocks.Add(element);
                }
                else if (element.InnerText.Trim().Length > 0)
                {
                    // This also counts text right after a higher-level heading and before the next
                    // split heading, because Close has left no section open.
                    dropped++;
                }
            }

            // Without this last Close, the final clause in the document would be lost.
            Close();

            if (dropped > 0)
            {
                notes.Add($"{dropped} paragraph{(dropped == 1 ? "" : "s")} not under a "
                    + $"level {level} heading {(dropped == 1 ? "was" : "were")} left out");
            }

            if (empty > 0)
            {
                // For example, 2 gives "2 headings with nothing under them were left out".
                notes.Add($"{empty} heading{(empty == 1 ? "" : "s")} with nothing under "
                    + $"{(empty == 1 ? "it" : "them")} {(empty == 1 ? "was" : "were")} left out");
            }

            return new ClauseBankResult
            {
                Entries = entries,
                Notes = notes,
                HeadingLevels = headingLevels.ToArray(),
            };
        }
    }
}
