using System.Text.RegularExpressions;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Lornetec.HttpListener.Create.Configuration;
using Lornetec.HttpListener.Create.Extensibility;

namespace Lornetec.HttpListener.Create.Services;

/// <summary>
/// Read a Word file's named bookmarks as its places: the words each marks go into a content
/// control asking the question the bookmark is named for.
/// </summary>
public sealed partial class BookmarkImporter : ITemplateImporter
{
    /// <summary>Names that mark where the layout is, not an answer.</summary>
    private static readonly HashSet<string> LayoutNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "toc", "contents", "header", "footer", "page", "pagebreak", "logo", "body", "start", "end",
        "top", "bottom", "table", "section", "break", "image", "picture", "cursor",
    };

    public string Id => "bookmarks";

    public string Label => "Word bookmarks";

    public bool CanImport(string fileName, ReadOnlySpan<byte> head) => WordFile.Is(fileName, head);

    public ImportAssessment Assess(Stream source, ImportContext context) =>
        MigrationCensus.Read(source).Assess(MigrationCensus.Reads.Bookmarks);

    public ImportResult Import(Stream source, ImportContext context) => Import(source, context, _ => true, false);

    /// <summary>
    /// Makes each place bookmark whose name <paramref name="reads"/> accepts a place asking the
    /// question it is named for. A bookmark marking no words becomes a place showing its label,
    /// or, with <paramref name="dropKeptWhenMissing"/>, is left as it is.
    /// </summary>
    public static ImportResult Import(Stream source, ImportContext context, Func<string, bool> reads, bool dropKeptWhenMissing)
    {
        using var copy = new MemoryStream();
        source.CopyTo(copy);
        copy.Position = 0;

        var fields = new List<TemplateField>();
        var notes = new List<string>();
        var across = 0;
        using (var document = WordprocessingDocument.Open(copy, true, WordFile.Settings))
        {
            var stories = TemplateSlots.Stories(document).ToList();
            var sdtId = stories.SelectMany(story => story.Descendants<SdtId>())
                .Select(id => id.Val?.Value ?? 0).DefaultIfEmpty(0).Max() + 1;
            foreach (var story in stories)
            {
                foreach (var start in story.Descendants<BookmarkStart>().Where(start => IsPlace(start, story)).ToList())
                {
                    var name = start.Name!.Value!;
                    if (!reads(name) || TemplateAuthoring.FieldFrom(name) is not { } fieldId)
                        continue;
                    var end = EndOf(start, story)!;
                    var runs = start.ElementsAfter().TakeWhile(element => element != end).ToList();
                    if (runs.Any(element => element is not (Run or ProofError)) || !ParagraphRuns.OnlyText(runs.OfType<Run>()))
                    {
                        across++;
                        continue;
                    }
                    var words = runs.OfType<Run>().ToList();
                    if (words.Count == 0 && dropKeptWhenMissing)
                        continue;

                    var label = LabelFrom(name);
                    var content = new SdtContentRun();
                    end.InsertBeforeSelf(new SdtRun(new SdtProperties(
                        new SdtAlias { Val = label },
                        new Tag { Val = fieldId },
                        new SdtId { Val = sdtId++ },
                        new SdtContentText()), content));
                    if (words.Count == 0)
                        content.Append(new Run(new Text("[" + label + "]") { Space = SpaceProcessingModeValues.Preserve }));
                    foreach (var run in words)
                    {
                        run.Remove();
                        content.Append(run);
                    }

                    // Bookmarks of one name in several places share one question.
                    if (fields.All(field => field.Id != fieldId))
                        fields.Add(new TemplateField { Id = fieldId, Label = label, Type = "text" });
                }
            }

            document.MainDocumentPart!.Document!.Save();
            foreach (var part in document.MainDocumentPart.HeaderParts)
                part.Header?.Save();
            foreach (var part in document.MainDocumentPart.FooterParts)
                part.Footer?.Save();
        }

        if (across > 0)
            notes.Add($"{across} bookmark{(across == 1 ? " marks" : "s mark")} more than words in one line " +
                      $"(a tab, a field, a picture or several paragraphs), so {(across == 1 ? "it was" : "they were")} left as " +
                      "text: make each a content control in Word, then upload again");

        return new ImportResult
        {
            Docx = copy.ToArray(),
            Form = fields.Count == 0 ? null : new Template
            {
                Id = context.TemplateId,
                Name = Path.GetFileNameWithoutExtension(context.FileName) is { Length: > 0 } stem ? stem : context.TemplateId,
                Version = 0,
                Fields = fields,
            },
            Notes = notes,
            Findings = [.. notes.Select(note => new ImportNote { Kind = "place", Confidence = ImportConfidence.Check, Text = note })],
        };
    }

    /// <summary>
    /// Whether a bookmark marks a place: it is named, is not one Word keeps for itself (those
    /// start with an underscore), and ends in the same paragraph it starts in.
    /// </summary>
    public static bool IsPlace(BookmarkStart start, OpenXmlElement story) =>
        start.Name?.Value is { Length: > 0 } name && !name.StartsWith('_')
        && start.Parent is Paragraph && EndOf(start, story)?.Parent == start.Parent;

    /// <summary>Whether a bookmark's name says where the layout is rather than what is written there.</summary>
    public static bool Layout(string name) => LayoutNames.Contains(TrailingDigits().Replace(name, string.Empty));

    /// <summary>
    /// A label a person reads, made from a name a program wrote: "clientName", "CLIENT_NAME" and
    /// "client-name" all give "Client name"; a capitalised short word such as "ABN" stays as it is.
    /// </summary>
    public static string LabelFrom(string? name)
    {
        var words = Words().Matches(name ?? string.Empty).Select(match => match.Value).ToList();
        if (words.Count == 0)
            return name ?? string.Empty;
        var shouting = words.All(word => word.ToUpperInvariant() == word);
        var label = string.Join(' ', words.Select(word =>
            !shouting && word.Length > 1 && word.ToUpperInvariant() == word ? word : word.ToLowerInvariant()));
        return char.ToUpperInvariant(label[0]) + label[1..];
    }

    private static BookmarkEnd? EndOf(BookmarkStart start, OpenXmlElement story) =>
        story.Descendants<BookmarkEnd>().FirstOrDefault(end => end.Id?.Value == start.Id?.Value);

    /// <summary>Runs of capitals, capitalised or lower-case words, and numbers.</summary>
    [GeneratedRegex("[A-Z]+(?![a-z])|[A-Z]?[a-z]+|[0-9]+")]
    private static partial Regex Words();

    [GeneratedRegex("[0-9]+$")]
    private static partial Regex TrailingDigits();
}
