/*
 * Reads the glossary part of a Word file, where building blocks and AutoText are stored, and turns
 * each usable document part into a clause bank entry. The file is copied and opened read-only, as
 * the other importers do. A file without a glossary part gives no entries and no notes.
 * Placeholder parts are skipped silently, parts in a gallery missing from Galleries are counted as
 * page furniture, and parts with no name or an empty body are skipped without counting. Each entry
 * is tagged with its gallery's label and rendered with the glossary's own styles, falling back to
 * the main document's styles.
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
    /// <summary>Building blocks and AutoText. A building block parked in a gallery the importer
    /// does not know is left out and counted as page furniture.</summary>
    public sealed class GlossaryClauseBank : IClauseBankImporter
    {
        public const string ReaderId = "glossary";

        /// <summary>
        /// A category with exactly this name is treated as no category at all.
        /// </summary>
        private const string WordsGeneral = "General";

        /// <summary>
        /// Keys match case-sensitively. Several gallery values share one label, so "autoTxt" and
        /// "custAutoTxt" both tag an entry "AutoText".
        /// </summary>
        private static readonly IReadOnlyDictionary<string, string> Galleries =
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["autoTxt"] = "AutoText",
                ["custAutoTxt"] = "AutoText",
                ["custQuickParts"] = "Quick Parts",
                ["docParts"] = "Building block",
                ["any"] = "Building block",
                ["default"] = "Building block",
                ["tbls"] = "Tables",
                ["custTbls"] = "Tables",
                ["custom1"] = "Custom 1",
                ["custom2"] = "Custom 2",
                ["custom3"] = "Custom 3",
                ["custom4"] = "Custom 4",
                ["custom5"] = "Custom 5",
            };

        public string Id => ReaderId;

        public string Label => "Building blocks and AutoText";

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

            // When the glossary part, its document or its parts list is null, the loop below runs
            // over an empty array.
            var glossary = word.MainDocumentPart?.GlossaryDocumentPart;
            var entries = new List<ClauseBankEntry>();
            var furniture = 0;

            foreach (var part in glossary?.GlossaryDocument?.DocParts?.Elements<DocPart>()
                                     ?? Array.Empty<DocPart>())
            {
                var properties = part.DocPartProperties;
                // A part with no gallery element is treated as "default", which maps to "Building
                // block".
                var gallery = properties?.Category?.Gallery?.Val?.InnerText ?? "default";

                // Placeholder parts are skipped before the gallery lookup, so they are never
                // counted as furniture.
                if (gallery == "placeholder")
                {
                    continue;
                }

                // Parts typed bbPlcHdr or sdtPlcHdr are dropped whatever their gallery.
                if (properties?.DocPartTypes?.Elements<DocPartType>()
                        .Any(type => type.Val?.InnerText is "bbPlcHdr" or "sdtPlcHdr") == true)
                {
                    continue;
                }

                if (!Galleries.TryGetValue(gallery, out var words))
                {
                    furniture++;
                    continue;
                }

                var name = properties?.DocPartName?.Val?.Value?.Trim();
                var body = part.DocPartBody?.ChildElements
                               .Where(element => element is not SectionProperties)
                               .ToList() ?? new List<OpenXmlElement>();

                // The body check counts elements, not text. A part whose body holds only a blank
                // paragraph is still kept.
                if (string.IsNullOrEmpty(name) || body.Count == 0)
                {
                    continue;
                }

                var category = properties?.Category?.Name?.Val?.Value?.Trim();
                var description = properties?.Description?.Val?.Value?.Trim();

                // The check above guarantees a non-empty name here. The description is kept only
                // if it is non-blank. Styles come from the glossary part first and then from the
                // main document part. Numbering comes only from the glossary part.
                entries.Add(new ClauseBankEntry
                {
                    Name = name!,
                    Description = description is { Length: > 0 } ? description : null,
                    Category = string.IsNullOrEmpty(category) || category == WordsGeneral
                                    ? null
                                    : category,
                    Tags = new[] { words },
                    Docx = ClauseBankFiles.Of(
                        body,
                        glossary!.StyleDefinitionsPart?.Styles
                            ?? word.MainDocumentPart!.StyleDefinitionsPart?.Styles,
                        glossary.NumberingDefinitionsPart?.Numbering),
                });
            }

            var notes = new List<string>();

            if (furniture > 0)
            {
                // For example, 2 gives "2 entries are page furniture (...), not a clause, and were
                // left out".
                notes.Add($"{furniture} {(furniture == 1 ? "entry is" : "entries are")} "
                    + "page furniture (a cover page, header, footer, page number, watermark, "
                    + $"text box, equation or table of contents), not a clause, and "
                    + $"{(furniture == 1 ? "was" : "were")} left out");
            }

            return new ClauseBankResult { Entries = entries, Notes = notes };
        }
    }
}
