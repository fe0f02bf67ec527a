using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Lornetec.HttpListener.Create.Configuration;
using Lornetec.HttpListener.Create.Extensibility;

namespace Lornetec.HttpListener.Create.Services;

/// <summary>
/// What Migration reads of a document and what it found in there.
/// </summary>
public sealed record MigrationCensus(int Controls, int Bookmarks, int Markers, int Fields, int LogicFields,
    VbaProject Macros, VbaReading Reading)
{
    /// How much of the findings have been read, for the page's progress bar.
    /// The counts that <paramref name="reads"/> covers are set against all of
    /// them. What is read and what is left are listed as sentences. Until the
    /// bookmarks are read, <paramref name="bookmarksRead"/> of them count as
    /// read.
    public ImportAssessment Assess(Reads reads, int? bookmarksRead = null)
    {
        // When bookmarks aren't read, the count given is capped at the real number, so it can't
        // push the score past 1. Null counts none.
        var bookmarks = reads.HasFlag(Reads.Bookmarks) ? Bookmarks : Math.Min(Bookmarks, bookmarksRead ?? 0);
        var markers = reads.HasFlag(Reads.Markers) ? Markers : 0;
        var fields = reads.HasFlag(Reads.Fields) ? Fields : 0;
        var done = reads.HasFlag(Reads.Macros) ? MacroUnitsRead : 0;

        // Logic fields are in the total but never in the score, so any logic field keeps the score
        // below 1. For example, 2 controls and 3 read fields against 1 logic field give 5/6.
        var total = Controls + Bookmarks + Markers + Fields + LogicFields + MacroUnits;
        var score = Controls + bookmarks + markers + fields + done;

        // A document with nothing found scores 0 rather than dividing by zero.
        return new()
        {
            Score = total is 0 ? 0 : (double)score / total,

            Places = Controls + bookmarks + markers + fields,

            Reads = Listed((Controls, "content control", "content controls"), (bookmarks, "bookmark", "bookmarks"),
                (markers, "#[ ]# marker", "#[ ]# markers"), (fields, "Word field", "Word fields"), (done, "thing the macros do", "things the macros do")),

            Leaves = Listed((Bookmarks - bookmarks, "bookmark", "bookmarks"), (Markers - markers, "#[ ]# marker", "#[ ]# markers"),
                (Fields - fields, "Word field", "Word fields"), (LogicFields, "field of logic (IF and its kin)", "fields of logic (IF and their kin)"),
                (MacroUnits - done, "thing the macros do", "things the macros do")),
        };
    }

    /// Which of the findings have been read, for <see cref="Assess"/>. Content
    /// controls need no further reading and always count.
    [Flags]
    public enum Reads
    {
        /// <summary>
        /// Zero adds no bit, and HasFlag of zero is always true, which is why controls always
        /// count.
        /// </summary>
        Controls = 0,
        Bookmarks = 1,
        Markers = 2,
        Fields = 4,
        Macros = 8,
    }

    /// Reads a copy of the document for its content controls, bookmarks,
    /// markers, fields and macros.
    public static MigrationCensus Read(Stream source, IReadOnlyList<PlaceholderMarks>? placeholders = null)
    {
        // The package is opened from a seekable copy in memory. The source only has to be read
        // once, from its current position to its end.
        using var copy = new MemoryStream();
        source.CopyTo(copy);
        copy.Position = 0;

        using var document = WordprocessingDocument.Open(copy, false, WordFile.Settings);
        // A package without a body is rejected rather than counted as having nothing.
        if (document.MainDocumentPart?.Document?.Body is null)
        {
            throw new InvalidDataException("The Word file has no body.");
        }

        // The stories are listed once because both counts below walk them.
        var stories = TemplateSlots.Stories(document).ToList();

        var (fields, logic) = WordFieldImporter.Count(document);
        var project = VbaProject.Of(document);

        return new(stories.Sum(story => story.Descendants<SdtElement>().Count(Named)),
            stories.Sum(story => story.Descendants<BookmarkStart>().Count(start => BookmarkImporter.IsPlace(start, story))),
            PlaceholderImporter.CountMarkers(document, placeholders), fields, logic, project, VbaPatterns.Find(project));
    }

    public int MacroUnits => Reading.Findings.Count(IsUnit);
    /// <summary>
    /// Findings whose confidence is Rebuild count as not read.
    /// </summary>
    public int MacroUnitsRead => Reading.Findings.Count(note => IsUnit(note) && note.Confidence is not ImportConfidence.Rebuild);

    /// Whether a finding is a thing the macros do. Entry points and findings
    /// of the "other" kind are not counted.
    private static bool IsUnit(ImportNote note) => note.Kind is not "entryPoint" and not "other";

    /// Content controls that are labelled or titled.
    private static bool Named(SdtElement sdt)
    {
        // The tag is checked first, and a blank tag falls back to the title. Empty strings count
        // as neither.
        var label = sdt.SdtProperties?.GetFirstChild<Tag>()?.Val?.Value;
        if (label is { Length: > 0 })
        {
            return true;
        }

        var title = sdt.SdtProperties?.GetFirstChild<SdtAlias>()?.Val?.Value;
        return title is { Length: > 0 };
    }

    /// Labelled or titled controls in the document the file holds, counted the
    /// way <see cref="Read"/> counts them. A file that is not a readable
    /// document has none.
    public static int ControlsIn(byte[] docx)
    {
        try
        {
            using var document = WordprocessingDocument.Open(new MemoryStream(docx, writable: false), false, WordFile.Settings);
            return TemplateSlots.Stories(document).Sum(story => story.Descendants<SdtElement>().Count(Named));
        }
        catch (Exception error) when (error is IOException || WordFile.Unreadable(error))
        {
            return 0;
        }
    }

    /// "1 content control" and "2 content controls": the same sentence the
    /// summary gives, whatever the number is.
    public static string Count(int count, string one, string many) =>
        $"{count} {(count is 1 ? one : many)}";
    /// <summary>
    /// Zero counts are left out, so nothing found gives an empty list.
    /// </summary>
    private static List<string> Listed(params (int Count, string One, string Many)[] counts) =>
        counts.Where(count => count.Count > 0).Select(count => Count(count.Count, count.One, count.Many)).ToList();
}
