using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Lornetec.HttpListener.Create.Configuration;
using Lornetec.HttpListener.Create.Extensibility;

namespace Lornetec.HttpListener.Create.Services;

/// <summary>
/// Imports a Word template with one reader, then layers in what the other Word readers find
/// that the first one left unanswered.
/// </summary>
public static partial class LayeredImport
{
    /// <summary>The most fields a form may hold for its bookmarks still to be read into it.</summary>
    private const int Handful = 3;

    /// <summary>
    /// The importers that read a Word file's own markup, and so the only ones whose results are
    /// layered with the others.
    /// </summary>
    private static readonly HashSet<string> WordNative = new(StringComparer.Ordinal)
    {
        "contentControls",
        "bookmarks",
        "placeholders",
        "fields",
        "macros",
        "precedent",
    };

    /// <summary>
    /// Imports a template and, where the importer is one of the Word readers and the file is a
    /// Word file, reads it again with each other Word reader that still finds something to read,
    /// joining what each of them adds.
    /// </summary>
    public static ImportResult Import(ITemplateImporter first, byte[] bytes, ImportContext context,
        IReadOnlyList<ITemplateImporter> importers)
    {
        // The first pass reads the bytes as given. Every later pass reads the layered document
        // from result.Docx instead.
        ImportResult result;
        using (MemoryStream stream = new(bytes, false))
        {
            result = first.Import(stream, context);
        }

        // Other importers, and files that are not Word files, come back exactly as the first
        // reader left them, without the AssembledText mark.
        if (!WordNative.Contains(first.Id) || !WordFile.Is(context.FileName, result.Docx))
        {
            return result;
        }

        // The first reader's own id starts out answered, so it is never asked a second time.
        HashSet<string> answered = new(StringComparer.Ordinal) { first.Id };
        if (first.Id == "macros")
        {
            // A macro template's fields are not read a second time.
            answered.Add("fields");
        }

        // Later layers run in this fixed order, and each one reads the document as the passes
        // before it left it. Content controls and macros are never read as a later layer.
        string[] order = { "fields", "placeholders", "precedent", "bookmarks" };
        foreach (string next in order)
        {
            if (answered.Contains(next))
            {
                continue;
            }

            // The reader is looked up by its id, and asked only where the file still holds
            // something it reads.
            ITemplateImporter? reader = importers.FirstOrDefault(importer => importer.Id == next);
            // A missing reader, or one that finds nothing left to read, leaves the result
            // unchanged.
            if (reader is null || !Holds(next, first.Id, reader, result, context))
            {
                continue;
            }

            ImportResult contribution;
            try
            {
                using MemoryStream stream = new(result.Docx, false);
                // Bookmarks go straight to BookmarkImporter with the Worded filter. The looked-up
                // reader only has to exist for this to happen.
                contribution = next == "bookmarks"
                    // Only bookmarks whose names are worded are read as fields.
                    ? BookmarkImporter.Import(stream, context, Worded, false)
                    : reader.Import(stream, context);
            }
            catch (InvalidDataException)
            {
                // A reader that cannot open the file leaves its layer out.
                continue;
            }

            answered.Add(next);
            // Joined keeps the newer pass's Docx, so the next reader's Holds check and import see
            // this layer too.
            result = Joined(result, contribution, context);
        }

        // This path returns without the AssembledText mark, whether or not a form was found.
        if (first.Id == "contentControls")
        {
            // Controls from another tool that still show their placeholder would print it as
            // typed, so they are named in a note.
            return WithPlaceholdersLeft(result);
        }

        // Only a result with a form is marked.
        return result.Form is null ? result : AssembledText.Mark(result, context);
    }

    /// <summary>
    /// Notes the empty content controls from another tool that still show their placeholder
    /// text, which prints as typed.
    /// </summary>
    /// <remarks>
    /// A control counts where it shows its placeholder, holds no control of its own, and carries
    /// a tag with a colon that does not begin with <c>dc</c>.
    /// </remarks>
    private static ImportResult WithPlaceholdersLeft(ImportResult result)
    {
        IReadOnlyList<string> left;
        using (WordprocessingDocument document = WordprocessingDocument.Open(
            new MemoryStream(result.Docx, false), false, WordFile.Settings))
        {
            // A tag such as "x:y" counts, but "dc:x" and a tag without a colon do not. Text that
            // is only whitespace is dropped. Controls showing the same words are named once, so
            // the count is of distinct words.
            left = TemplateSlots.Stories(document)
                .SelectMany(story => story.Descendants<SdtElement>())
                .Where(control => control.SdtProperties?.GetFirstChild<ShowingPlaceholder>() is not null
                    && !control.Descendants<SdtElement>().Any()
                    && control.SdtProperties.GetFirstChild<Tag>()?.Val?.Value is { } tag
                    && tag.Contains(':')
                    && !tag.StartsWith("dc", StringComparison.Ordinal))
                .Select(control => string.Concat(
                    control.Descendants<Text>().Select(text => text.Text)).Trim())
                .Where(words => words.Length > 0)
                .Distinct(StringComparer.Ordinal)
                .ToList();
        }

        // When nothing is left, the same result is returned with no note.
        if (left.Count == 0)
        {
            return result;
        }

        // Two left, "Name" and "Date", give: 2 controls from another tool still show their
        // placeholders, which print as typed: “Name”, “Date”. Mark them again in Word, or take
        // them out.
        bool one = left.Count == 1;
        string note =
            (one ? "1 control" : $"{left.Count} controls")
            + " from another tool still "
            + (one ? "shows its placeholder" : "show their placeholders")
            + ", which "
            + (one ? "prints" : "print")
            + " as typed: " + string.Join(", ", left.Select(words => "“" + words + "”"))
            + ". Mark " + (one ? "it" : "them") + " again in Word, or take "
            + (one ? "it" : "them") + " out";

        // The note goes into both Notes and Findings, and the earlier findings are kept.
        return new()
        {
            Docx = result.Docx,
            Form = result.Form,
            Notes = result.Notes.Append(note).ToArray(),
            Findings = ImportFindings.Of(result)
                .Append(new()
                {
                    Kind = "place",
                    Confidence = ImportConfidence.Check,
                    Text = note,
                })
                .ToArray(),
        };
    }

    /// <summary>
    /// Whether the reader with the given id still finds something to read in the file as the
    /// layers so far have left it.
    /// </summary>
    /// <remarks>
    /// Bookmarks are read only where the file has no content control questions, at least two
    /// worded bookmarks, and a form with no fields or with a handful that the bookmarks outnumber.
    /// </remarks>
    private static bool Holds(string id, string first, ITemplateImporter reader,
        ImportResult result, ImportContext context)
    {
        using WordprocessingDocument document = WordprocessingDocument.Open(
            new MemoryStream(result.Docx, false), false, WordFile.Settings);
        // Precedent is never asked for after a content control import, and an unknown id never
        // reads. For bookmarks: with no fields, 2 worded bookmarks are enough. With 2 fields, 3
        // worded bookmarks read but 2 do not. With 4 or more fields, bookmarks never read.
        return id switch
        {
            "fields" => WordFieldImporter.HasPlaces(document),
            "placeholders" => PlaceholderImporter.HasMarkers(document, context.Placeholders),
            "precedent" when first != "contentControls" =>
                reader.Assess(new MemoryStream(result.Docx, false), context).Places > 0,
            "bookmarks" => ContentControlImporter.Questions(document).Count == 0
                && WordedBookmarks(document) is var worded && worded >= 2
                && (result.Form?.Fields.Count ?? 0) is var fields
                && (fields == 0 || (fields <= Handful && worded > fields)),
            _ => false,
        };
    }

    /// <summary>
    /// The bookmark places a document's story parts carry: places only, and distinct by name.
    /// </summary>
    internal static int WordedBookmarks(WordprocessingDocument document) =>
        TemplateSlots.Stories(document)
            .SelectMany(story => story.Descendants<BookmarkStart>()
                .Where(start => BookmarkImporter.IsPlace(start, story)))
            .Select(start => start.Name!.Value!)
            .Distinct()
            .Count();

    /// <summary>
    /// Whether a bookmark name reads as written by a person rather than minted by a tool: it
    /// does not start with an underscore, is not a short prefix followed by a number, and is not
    /// a layout name.
    /// </summary>
    internal static bool Worded(string name) =>
        !name.StartsWith('_') && !MachineNamed().IsMatch(name) && !BookmarkImporter.Layout(name);

    /// <summary>
    /// This matches whole names only and is case-sensitive. "abc123" and "12345" count as machine
    /// named, but "Text123" does not. "HDNDAB1" matches the second form.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex("^[A-Za-z]{0,3}\\d{3,}$|^HD(?:ST|ND)[A-Z]{0,3}\\d+$")]
    private static partial System.Text.RegularExpressions.Regex MachineNamed();

    /// <summary>
    /// Joins what the passes say about one document: the form with its fields added where the
    /// element they belong to has none of its own, and the findings with the pass's own reading
    /// of the ids left out.
    /// </summary>
    private static ImportResult Joined(ImportResult first, ImportResult more, ImportContext context)
    {
        // A field the first form already holds is kept as the first form has it.
        List<TemplateField> fields = (first.Form?.Fields ?? [])
            .Concat((more.Form?.Fields ?? []).Where(field => first.Form?.Field(field.Id) is null))
            .ToList();

        // A region the first form already holds is kept as the first form has it.
        Dictionary<string, TemplateRegion> regions = new(
            first.Form?.Regions ?? new Dictionary<string, TemplateRegion>());
        foreach ((string element, TemplateRegion region) in
            more.Form?.Regions ?? new Dictionary<string, TemplateRegion>())
        {
            // A region whose element the first form already holds keeps the first form's value.
            regions.TryAdd(element, region);
        }

        // With no fields and no regions the form is null. Otherwise it starts from the first form,
        // else the later one, else a new one named after the file: "Lease.docx" gives "Lease", and
        // a name that comes out empty falls back to the template id.
        return new()
        {
            Docx = more.Docx,
            Form = fields.Count == 0 && regions.Count == 0
                ? null
                : (first.Form ?? more.Form ?? new Template
                {
                    Id = context.TemplateId,
                    Name = Path.GetFileNameWithoutExtension(context.FileName) is { Length: > 0 } baseName
                        ? baseName
                        : context.TemplateId,
                    Version = 0,
                }) with
                {
                    Fields = fields,
                    Regions = regions,
                },
            Notes = first.Notes.Concat(more.Notes).ToArray(),
            // The first pass's "It also has" findings are left out, since the later pass has
            // read what they pointed at.
            Findings = [
                ..ImportFindings.Of(first).Where(finding =>
                    !finding.Text.StartsWith(
                        "It also has", StringComparison.Ordinal)),
                ..ImportFindings.Of(more),
            ],
        };
    }
}
