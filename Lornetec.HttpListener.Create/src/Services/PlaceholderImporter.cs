/*
 * Converts placeholder markers in a Word template into plain-text content controls, and builds one
 * form question for each distinct field id. Import copies the upload into memory and builds a
 * single regex from the context's marker pairs. It then walks every paragraph of the document's
 * stories, skips content controls and TOC-styled paragraphs, and wraps each usable match's runs in
 * a tagged control. Labels come from the marker's own words, a list of choices, or, when the words
 * are generic, a nearby table cell, the words leading up to the marker or the paragraph style,
 * with a numbered fallback. Markers read as instructions, or that span non-text runs, stay as text
 * and are reported in notes and findings.
 */
using System.Text.RegularExpressions;
using Lornetec.HttpListener.Create.Configuration;
using Lornetec.HttpListener.Create.Extensibility;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using DocumentFormat.OpenXml;

namespace Lornetec.HttpListener.Create.Services;

/// <summary>
/// Turns #[ ]# markers into content controls, each tagged with a question on the template's form.
/// </summary>
public sealed partial class PlaceholderImporter : ITemplateImporter
{
    public string Id => "placeholders";
    public string Label => "#[ ]# markers";

    public ImportResult Import(Stream source, ImportContext context)
    {
        // The caller's stream is only read; the copy can be opened for editing and returned as
        // bytes.
        using var copy = new MemoryStream();
        source.CopyTo(copy);

        var marker = MarkerOf(context.Placeholders);
        List<string> notes = [];
        var fields = new List<TemplateField>();
        int numbered = 0;
        int cut = 0;
        int instructions = 0;

        // Disposing the document at the end of this block writes the package back into copy, which
        // is why copy.ToArray() runs after the block.
        using (var document = WordprocessingDocument.Open(copy, true, WordFile.Settings))
        {
            if (document.MainDocumentPart?.Document?.Body == null)
                throw new InvalidDataException("The Word file has no body.");

            var stories = TemplateSlots.Stories(document).ToList();
            // New control ids start one above the highest SdtId in any story, or at 1 when there
            // is none, so added controls don't reuse an id already in the file.
            int sdtId = stories
                .SelectMany(story => story.Descendants<SdtId>())
                .Select(id => id.Val?.Value ?? 0)
                .DefaultIfEmpty(0)
                .Max() + 1;
            // Maps each style id to its display name, falling back to the id, for StyleLabel; the
            // map is empty when the file has no styles part.
            var styleNames = document.MainDocumentPart.StyleDefinitionsPart?.Styles?
                .Elements<Style>()
                .Where(style => style.StyleId?.Value != null)
                .ToDictionary(style => style.StyleId!.Value!,
                    style => style.StyleName?.Val?.Value ?? style.StyleId!.Value!, StringComparer.Ordinal)
                ?? new Dictionary<string, string>();

            // Shared with Borrow: counts how often each borrowed label has been used, ignoring
            // case.
            var borrowed = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // ToList takes a snapshot first, because wrapping runs in controls changes the tree
            // being walked.
            foreach (var paragraph in stories.SelectMany(story => story.Descendants<Paragraph>()).ToList())
            {
                // Text already inside a content control is skipped, so importing the result again
                // doesn't nest controls.
                if (paragraph.Ancestors<SdtElement>().Any())
                    continue;

                string? layout = paragraph.ParagraphProperties?.ParagraphStyleId?.Val?.Value;
                if (layout != null && layout.StartsWith("TOC", StringComparison.OrdinalIgnoreCase))
                    continue;

                // Matches are handled last to first, so cutting runs for a later match leaves the
                // character offsets of earlier matches in the same paragraph valid.
                var matches = marker.Matches(TextOf(paragraph))
                    .OfType<Match>()
                    .Reverse();

                foreach (var match in matches)
                {
                    string? fieldId;

                    // Words that start like a drafting note or that run past 12 words are counted
                    // as instructions and stay as text.
                    if (Instruction().IsMatch(match.Groups["words"].Value.Trim())
                        || match.Groups["words"].Value.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length > 12)
                    {
                        instructions++;
                        continue;
                    }

                    // Cut isolates exactly the marker's characters in their own runs; a null
                    // result or a non-text run (a tab, field or break inside the marker) means it
                    // can't be wrapped cleanly, so it is counted and left.
                    var runs = ParagraphRuns.Cut(paragraph, match.Index, match.Index + match.Length);
                    if (runs == null || !ParagraphRuns.OnlyText(runs))
                    {
                        cut++;
                        continue;
                    }

                    var words = match.Groups["words"].Value.Trim();

                    // Choices are split on "][", so the words "Yes][No," give the options "Yes"
                    // and "No"; a single item means a plain text question.
                    var options = words.Split("][", StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                        .Select(option => option.TrimEnd(',', ' '))
                        .ToList();

                    string label;
                    if (options.Count > 1)
                    {
                        label = Choice(options);
                    }
                    else if (Generic.Contains(Squash(words)))
                    {
                        // Label sources are tried in order: a table label, the words before the
                        // marker, then the style name. Borrow numbers repeated names, and "Insert
                        // N" is used only when every source gives null.
                        label = Borrow(RowLabel(paragraph, marker)
                                ?? LeadLabel(TextOf(paragraph), match.Index, marker)
                                ?? StyleLabel(layout, styleNames))
                            ?? $"Insert {++numbered}";
                    }
                    else
                    {
                        label = words;
                    }

                    // When the label yields no field id, a numbered "Insert N" name is used
                    // instead and still counts toward numbered.
                    fieldId = TemplateAuthoring.FieldFrom(label)
                        ?? TemplateAuthoring.FieldFrom($"Insert {++numbered}");

                    var wrapper = new SdtContentRun();
                    var run = runs[0];

                    // The control is inserted while runs[0] is still in the paragraph, since it
                    // marks the position; the runs then move inside it in their original order.
                    run.InsertBeforeSelf(new SdtRun(new SdtProperties(
                        new SdtAlias { Val = label },
                        new Tag { Val = fieldId },
                        new SdtId { Val = sdtId++ },
                        new SdtContentText()), wrapper));
                    foreach (var moved in runs)
                    {
                        moved.Remove();
                        wrapper.Append(moved);
                    }

                    // Markers with the same field id share one question, which keeps the first
                    // marker's label and options.
                    if (fields.All(field => field.Id != fieldId))
                    {
                        // Choice questions keep one option per code from VbaPatterns.CodeOf; the
                        // first option with each code wins.
                        fields.Add(new TemplateField
                        {
                            Id = fieldId,
                            Label = label,
                            Type = options.Count > 1 ? "enum" : "text",
                            Options = options.Count <= 1
                                ? []
                                : [.. options.Select(option => new TemplateEnumOption
                                    { Code = VbaPatterns.CodeOf(option), Label = option }).DistinctBy(option => option.Code)],
                        });
                    }
                }
            }

            // The main document, header and footer parts are saved explicitly so the edits reach
            // the package before it is closed.
            document.MainDocumentPart.Document.Save();
            foreach (var part in document.MainDocumentPart.HeaderParts)
            {
                part.Header?.Save();
            }
            foreach (var part in document.MainDocumentPart.FooterParts)
            {
                part.Footer?.Save();
            }

            // The first use of a name returns it unchanged and later uses add a count, giving
            // "Buyer", "Buyer 2", "Buyer 3"; null passes through so the caller can fall back.
            string? Borrow(string? name)
            {
                if (name == null)
                    return null;

                int count = borrowed.GetValueOrDefault(name) + 1;
                borrowed[name] = count;
                return count == 1 ? name : $"{name} {count}";
            }
        }

        // Each note picks singular or plural wording from its count.
        if (numbered > 0)
            notes.Add($"{numbered} question{(numbered == 1 ? " is" : "s are")} called only \"Insert\", so " +
                      $"{(numbered == 1 ? "it was" : "they were")} numbered. " +
                      $"{(numbered == 1 ? "Give it a proper name" : "Give them proper names")} on the Questions tab");
        if (cut > 0)
            notes.Add($"{cut} marker{(cut == 1 ? " runs" : "s run")} through a tab, a field or a line break, " +
                      $"so {(cut == 1 ? "it was" : "they were")} left as text. Make " +
                      $"{(cut == 1 ? "it" : "each")} a content control in Word, then upload again");

        if (fields.Count > 0)
            notes.Add($"every {string.Join(" or ", context.Placeholders)} marker became a question, " +
                      $"including any that are instructions, such as #[Optional clause]#. Delete those " +
                      $"questions and their places");

        // A finding is added only for a nonzero count and carries that count.
        var gists = new ImportGists();
        if (fields.Count > 0)
            gists.Add(MarkersAsked, count: fields.Count);
        if (numbered > 0)
            gists.Add(MarkersNumbered, count: numbered);
        if (cut > 0)
            gists.Add(MarkupGists.CutPlace, count: cut);
        if (instructions > 0)
            gists.Add(MarkersLeft, count: instructions);

        // Form is null when no marker became a question; its name is the file name without
        // extension, or the template id when that name is empty.
        return new ImportResult
        {
            Docx = copy.ToArray(),
            Form = fields.Count == 0 ? null : new Template
            {
                Id = context.TemplateId,
                Name = Path.GetFileNameWithoutExtension(context.FileName) is { Length: > 0 } name
                    ? name
                    : context.TemplateId,
                Version = 0,
                Fields = fields,
            },
            Notes = notes,
            Findings = [.. gists.Notes],
        };
    }

    /// <summary>
    /// True only when the trimmed text is one whole marker in the default style, with nothing
    /// before or after it.
    /// </summary>
    public static bool IsMarker(string text)
    {
        var match = DefaultMarker.Match(text.Trim());
        return match.Success && match.Length == text.Trim().Length;
    }

    /// <summary>
    /// Counts every match in every paragraph, including paragraphs inside content controls or
    /// styled as TOC, which Import skips; the default marks are used when none are given.
    /// </summary>
    public static int CountMarkers(WordprocessingDocument document, IReadOnlyList<PlaceholderMarks>? marks = null)
    {
        var marker = marks == null ? DefaultMarker : MarkerOf(marks);

        return TemplateSlots.Stories(document)
            .SelectMany(story => story.Descendants<Paragraph>())
            .Sum(paragraph => marker.Count(TextOf(paragraph)));
    }

    /// <summary>
    /// Runs the same scan as CountMarkers but stops at the first paragraph that contains a match.
    /// </summary>
    public static bool HasMarkers(WordprocessingDocument document, IReadOnlyList<PlaceholderMarks>? marks = null)
    {
        var marker = marks == null ? DefaultMarker : MarkerOf(marks);
        return TemplateSlots.Stories(document)
            .SelectMany(story => story.Descendants<Paragraph>())
            .Any(paragraph => marker.IsMatch(TextOf(paragraph)));
    }

    private static string TextOf(Paragraph paragraph) => ParagraphRuns.TextOf(paragraph);

    /// <summary>
    /// Looks first at cells to the left in the same row, nearest first, then at the first row's
    /// cell in the same column; the innermost cell is used when tables are nested.
    /// </summary>
    private static string? RowLabel(Paragraph paragraph, Regex marker)
    {
        var cell = paragraph.Ancestors<TableCell>().FirstOrDefault();
        if (cell?.Parent is not TableRow row) return null;

        var cells = row.Elements<TableCell>().ToList();
        int column = cells.IndexOf(cell);

        foreach (var beside in cells.Take(column).Reverse())
        {
            var name = Worded(beside, marker);
            if (name != null) return name;
        }

        if (row.Parent is Table table
            && table.Elements<TableRow>().ToList() is [var header, .. var rest]
            && header != row
            && header.Elements<TableCell>().ElementAtOrDefault(column) is { } head
            && Worded(head, marker) is { } heading)
        {
            // With a header row "Price" and three rows below it, a marker in the second of those
            // rows is labelled "Price 2"; with only one row below, the heading stands alone.
            return rest.Count != 1
                ? $"{heading} {rest.IndexOf(row) + 1}"
                : heading;
        }
        return null;
    }

    private static string? Worded(TableCell cell, Regex marker)
    {
        // A cell is accepted as a label only when, after markers and a trailing colon are removed,
        // it has 1 to 8 words, yields a field id, isn't generic and isn't a bare number.
        var words = marker.Replace(cell.InnerText, string.Empty).Trim().TrimEnd(':').Trim();

        return words.Length > 0 &&
               words.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length <= 8 &&
               TemplateAuthoring.FieldFrom(words) != null &&
               !Generic.Contains(Squash(words)) &&
               !int.TryParse(words, out _)
            ? words
            : null;
    }

    private static string? StyleLabel(string? styleId, IReadOnlyDictionary<string, string> names)
    {
        if (styleId == null || !names.TryGetValue(styleId, out var name))
            return null;

        // Style names made of generic layout words such as "Body Text" or "Heading 2" are
        // rejected, so only descriptive style names become labels.
        var label = BookmarkImporter.LabelFrom(name);
        return !Regex.IsMatch(label,
                   @"\b(?:normal|default|body|text|heading|list|para|paragraph|indent|level|style|table|cell)\b|^\w{0,3}\s*normal",
                   RegexOptions.IgnoreCase)
               && TemplateAuthoring.FieldFrom(label) != null
            ? label
            : null;
    }

    internal static string? LeadLabel(string text, int at, Regex marker)
    {
        // Earlier markers turn into tabs, which act as boundaries, so the phrase never reaches
        // back past another marker.
        var before = marker.Replace(text.Substring(0, at), "\t");
        // The phrase starts after the last boundary character, so for "Signed by #[insert]#" it is
        // "Signed by", while "Name: #[insert]#" leaves nothing and returns null.
        int start = before.LastIndexOfAny(new[] { '.', ':', ';', '\t', '\n', '(', '/' }) + 1;
        var phrase = before.Substring(start).Trim().TrimEnd(',', '-', '–', '—').Trim();
        int count = phrase.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length;

        if (count < 1 || count > 6 ||
            !phrase.Any(char.IsLetter) ||
            Generic.Contains(Squash(phrase)) ||
            TemplateAuthoring.FieldFrom(phrase) == null ||
            int.TryParse(phrase, out _))
        {
            return null;
        }
        return phrase;
    }

    private static string Choice(IReadOnlyList<string> options)
    {
        var joined = string.Join(" or ", options);

        // Options "Yes" and "No" give "Yes or No"; a joined text over 50 characters is cut to 47
        // and ends in an ellipsis.
        return joined.Length <= 50 ? joined : joined[..47].TrimEnd() + "…";
    }

    /// <summary>
    /// Keeps only letters and digits, lowercased, so "Insert details" becomes "insertdetails"; text
    /// with no letters or digits becomes empty, which Generic also lists.
    /// </summary>
    private static string Squash(string text) => new(
        text.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());

    private static readonly Regex DefaultMarker = MarkerOf(DraftingAids.Default.Placeholders);

    /// <summary>
    /// Squashed marker words that say nothing about the answer and therefore need a label borrowed
    /// from nearby text.
    /// </summary>
    private static readonly HashSet<string> Generic = new(StringComparer.Ordinal)
        { "", "insert", "insertdetails", "inserttext", "details", "x", "xx", "xxx" };

    private static readonly ImportGist MarkersAsked = new("question",
        ImportConfidence.Check,
        "Carried 1 marker as a question: delete it if it's an instruction",
        "Carried {0} markers as questions: delete any that are instructions");

    private static readonly ImportGist MarkersLeft = new("other",
        ImportConfidence.Check,
        "1 marker is an instruction, so it was left as text: keep it, delete it, or make the text optional",
        "{0} markers are instructions, so they were left as text: keep, delete, or make each optional");

    private static readonly ImportGist MarkersNumbered = new("question",
        ImportConfidence.Check,
        "1 question said only \"insert\", so it was numbered: name it",
        "{0} questions said only \"insert\", so they were numbered: name them");

    private static Regex MarkerOf(IReadOnlyList<PlaceholderMarks> marks)
    {
        // Longer openings come first, so the longer of two pairs that start alike wins at the same
        // position; the lazy group stops at the first closing mark.
        var pattern = string.Join('|', marks
            .OrderByDescending(pair => pair.Open.Length)
            .Select(pair => Regex.Escape(pair.Open) + @"(?<words>.*?)" +
                            Regex.Escape(pair.Close)));

        // Singleline lets a marker's words span line breaks in the paragraph text.
        return new Regex(pattern, RegexOptions.Singleline | RegexOptions.CultureInvariant);
    }

    [GeneratedRegex("^Insert \\d+$", RegexOptions.CultureInvariant)]
    private static partial Regex NumberedInsert();

    /// <summary>
    /// Returns the first label shaped "Insert N", the form Import gives to questions it had to
    /// number, or null when no label has that shape.
    /// </summary>
    public static string? UnnamedQuestion(Template form) =>
        form.Fields.Select(field => field.Label).FirstOrDefault(label => label != null && NumberedInsert().IsMatch(label));

    /// <summary>
    /// Matches marker words that open like a drafting instruction, such as "Optional clause" or
    /// "Drafting note".
    /// </summary>
    [GeneratedRegex(@"^(?:optional|end of|drafting note|note\b|consider|select|guidance)", RegexOptions.IgnoreCase)]
    private static partial Regex Instruction();

    public bool CanImport(string fileName, ReadOnlySpan<byte> head) => WordFile.Is(fileName, head);

    /// <summary>
    /// Gives an estimate from a marker census of the file, without importing it.
    /// </summary>
    public ImportAssessment Assess(Stream source, ImportContext context)
    {
        var census = MigrationCensus.Read(source, context.Placeholders);

        return census.Assess(MigrationCensus.Reads.Markers);
    }
}
