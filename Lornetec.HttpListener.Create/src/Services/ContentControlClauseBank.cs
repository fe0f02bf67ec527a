/*
 * Reads a Word clause document and makes one clause bank entry for each top-level block content
 * control in its body. The source is copied into a byte array and opened read-only. Body children
 * other than section properties are then walked in document order. Any other element that carries
 * text is counted as dropped, and a control with no usable name or no content is counted as empty.
 * Both counts become notes. Each kept control's blocks go to ClauseBankFiles.Of together with the
 * main part's style and numbering definitions.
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
    /// <summary>The same shape as composing a document, used the other way round: in a finished
    /// clause document each clause is already marked by a content control, so those marks are
    /// the names.</summary>
    public sealed class ContentControlClauseBank : IClauseBankImporter
    {
        public const string ReaderId = "contentControls";

        public string Id => ReaderId;

        public string Label => "A clause document, one clause per content control";

        public bool CanRead(string fileName, ReadOnlySpan<byte> head) =>
            WordFile.Is(fileName, head);

        public ClauseBankResult Read(Stream source, ClauseBankContext context)
        {
            byte[] file;

            using (var copy = new MemoryStream())
            {
                // The package is opened over a fixed, read-only in-memory copy rather than over
                // whatever stream the caller passed in.
                source.CopyTo(copy);
                file = copy.ToArray();
            }

            using var reader = new MemoryStream(file, writable: false);
            using var word = WordprocessingDocument.Open(reader, isEditable: false, WordFile.Settings);

            var main = word.MainDocumentPart;
            // A file with no main part, document or body fails here with InvalidDataException
            // instead of returning an empty result.
            var body = main?.Document?.Body
                ?? throw new InvalidDataException("The Word file has no body.");

            var entries = new List<ClauseBankEntry>();
            var dropped = 0;
            var empty = 0;

            foreach (var element in body.ChildElements.Where(
                        element => element is not SectionProperties))
            {
                // Only block-level controls become entries. Blank paragraphs or tables outside a
                // control are skipped without being counted, so spacing between controls produces
                // no note.
                if (element is not SdtBlock control)
                {
                    if (element.InnerText.Trim().Length > 0)
                    {
                        dropped++;
                    }

                    continue;
                }

                // A control with no content element gets an empty list, so it ends up in the empty
                // count below.
                var blocks = control.SdtContentBlock?.ChildElements.ToList()
                             ?? new List<OpenXmlElement>();

                // Each candidate is run through WithoutTypedNumber, with null turned into an empty
                // string, and the first non-empty result is used. For example, a missing alias and
                // the tag "Indemnity" give "Indemnity". If all three are empty, name is null.
                var name = new[]
                    {
                        // The alias comes first; the tag and then the first line of text are
                        // the fallbacks.
                        control.SdtProperties?.GetFirstChild<SdtAlias>()?.Val?.Value,
                        control.SdtProperties?.GetFirstChild<Tag>()?.Val?.Value,
                        blocks.FirstOrDefault(each => each.InnerText.Trim().Length > 0)?.InnerText,
                    }
                    .Select(each => ClauseBankShaping.WithoutTypedNumber(each ?? string.Empty))
                    .FirstOrDefault(each => each.Length > 0);

                // A table counts as content even when its cells are blank, so a table-only control
                // is kept.
                if (name == null || !blocks.Any(
                        each => each.InnerText.Trim().Length > 0 || each is Table))
                {
                    empty++;
                    continue;
                }

                entries.Add(new ClauseBankEntry
                {
                    Name = name,
                    Docx = ClauseBankFiles.Of(
                        blocks,
                        main.StyleDefinitionsPart?.Styles,
                        main.NumberingDefinitionsPart?.Numbering),
                });
            }

            var notes = new List<string>();

            // For example, a dropped count of 1 gives "1 paragraph outside every content control
            // was left out", and 3 gives "3 paragraphs ... were left out".
            if (dropped > 0)
            {
                notes.Add($"{dropped} paragraph{(dropped == 1 ? "" : "s")} outside every "
                    + $"content control {(dropped == 1 ? "was" : "were")} left out");
            }

            if (empty > 0)
            {
                notes.Add($"{empty} empty content control{(empty == 1 ? " was" : "s were")} "
                    + "left out");
            }

            return new ClauseBankResult { Entries = entries, Notes = notes };
        }
    }
}
