/*
 * Takes a Word document as a template without changing its bytes, and reports in notes and
 * findings when it also holds typed markers or Word fields that another importer would turn into
 * questions. Import copies the source into memory, opens that copy read-only to look for those
 * markers and fields, and then returns the copied bytes. Questions is a separate static entry
 * point: it walks the content controls in each story the slot helper yields and proposes one field
 * for each distinct id, typed as date, bool, enum or text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DocumentFormat.OpenXml.Packaging;
using Lornetec.HttpListener.Create.Configuration;
using Lornetec.HttpListener.Create.Extensibility;

namespace Lornetec.HttpListener.Create.Services;

/// <summary>
/// Read a finished <c>.docx</c> as a template: its Word content controls become the
/// questions it asks.
/// </summary>
public sealed class ContentControlImporter : ITemplateImporter
{
    /// <summary>Identifies this importer.</summary>
    public string Id => "contentControls";

    /// <summary>Names the importer in lists shown to the user.</summary>
    public string Label => "Word content controls";

    public bool CanImport(string fileName, ReadOnlySpan<byte> head) => WordFile.Is(fileName, head);

    public ImportAssessment Assess(Stream source, ImportContext context) =>
        MigrationCensus.Read(source).Assess(MigrationCensus.Reads.Controls);

    public ImportResult Import(Stream source, ImportContext context)
    {
        // WordprocessingDocument.Open needs a seekable stream, and the in-memory copy still gives
        // ToArray the bytes after the document is disposed.
        using var seekable = new MemoryStream();
        source.CopyTo(seekable);
        // Rewinds after the copy, or Open would start reading at the end of the stream.
        seekable.Position = 0;

        var notes = new List<string>();
        // Opened read-only, so the checks below cannot change the bytes that are returned.
        using (var document = WordprocessingDocument.Open(seekable, false, WordFile.Settings))
        {
            if (PlaceholderImporter.HasMarkers(document, context.Placeholders))
                notes.Add(
                    "the file has " + string.Join(" or ", context.Placeholders) + " markers, " +
                    "which this reads as text: add it again, saying its places are typed markers " +
                    "to make them questions");
            if (WordFieldImporter.HasPlaces(document))
                notes.Add(
                    "the file has Word fields that print or ask for a value " +
                    "(DOCVARIABLE, MERGEFIELD, FILLIN, \"click here\")" +
                    ", which this leaves as fields: add it again, " +
                    "saying its places are Word fields to make them questions");
        }

        return new ImportResult
        {
            Docx = seekable.ToArray(),
            Notes = notes,
            Findings =
            [
                .. from note in notes select new ImportNote
                {
                    // Each finding's text is picked by the start of its note, so the note wording
                    // and this StartsWith test must change together.
                    Kind = "other",
                    Confidence = ImportConfidence.Check,
                    Text = note.StartsWith("the file has Word fields", StringComparison.Ordinal)
                        ? "It also has Word fields: read it as Word fields to make them questions too"
                        : "It also has typed markers: read it as markers to make them questions too",
                },
            ],
        };
    }

    /// <summary>
    /// Proposed questions from a file's own fields, in document order.
    /// </summary>
    internal static List<TemplateField> Questions(WordprocessingDocument document)
    {
        var fields = new List<TemplateField>();
        // Controls are visited story by story in document order, and the first control to give an
        // id decides that question.
        foreach (var sdt in TemplateSlots.Stories(document)
            .SelectMany(story => story.Descendants<DocumentFormat.OpenXml.Wordprocessing.SdtElement>()))
        {
            var properties = sdt.SdtProperties;
            var tag = properties?.GetFirstChild<DocumentFormat.OpenXml.Wordprocessing.Tag>()?.Val?.Value;
            var alias = properties?.GetFirstChild<DocumentFormat.OpenXml.Wordprocessing.SdtAlias>()?.Val?.Value;
            // A control needs a tag or an alias to name a question, and one with no properties is
            // skipped.
            if (properties is null || (tag is null && alias is null))
                continue;
            // A control inside a proposed region is no question.
            if (PreparedRegions.Proposed(sdt, tag, alias) is not null)
                continue;
            // Tags that start with "dc" are no question either.
            if (tag?.StartsWith("dc", StringComparison.Ordinal) is true)
                continue;
            // Nor is a tag with a colon in it.
            if (tag?.Contains(':') is true)
                continue;
            // The alias is used only when the tag yields no id.
            var id = TemplateAuthoring.FieldFrom(tag) ?? TemplateAuthoring.FieldFrom(alias);
            // A repeated id is skipped, so a later control cannot change the first one's label,
            // type or options.
            if (id is null || fields.Any(field => field.Id == id))
                continue;

            // A list item's display text is preferred over its value, and empty entries are
            // dropped.
            var options = properties!.Descendants<DocumentFormat.OpenXml.Wordprocessing.ListItem>()
                .Select(item => item.DisplayText?.Value ?? item.Value?.Value)
                .OfType<string>()
                .Where(item => item.Length > 0)
                .ToList();
            // Date takes precedence over checkbox, and checkbox over list. The checkbox is matched
            // by local name only, whatever its namespace. For example, a control with two list
            // items and neither date nor checkbox becomes "enum" with two options.
            var type = properties.GetFirstChild<DocumentFormat.OpenXml.Wordprocessing.SdtContentDate>() is not null
                ? "date"
                : properties.ChildElements.Any(element => element.LocalName == "checkbox")
                    ? "bool"
                    : options.Count > 0 ? "enum" : "text";
            // The label falls back to the tag when the alias is empty. Options with the same code
            // keep only the first, so two items that give one code become one option.
            fields.Add(new TemplateField
            {
                Id = id,
                Label = alias is { Length: > 0 } ? alias : BookmarkImporter.LabelFrom(tag),
                Type = type,
                Options = type == "enum"
                    ? [.. options.Select(item => new TemplateEnumOption { Code = VbaPatterns.CodeOf(item), Label = item }).DistinctBy(option => option.Code)]
                    : [],
            });
        }

        return fields;
    }
}
