using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml.Packaging;
using Lornetec.HttpListener.Create.Configuration;
using Lornetec.HttpListener.Create.Extensibility;

namespace Lornetec.HttpListener.Create.Services;

/// <summary>The proof of a migration, as plain words.</summary>
public static partial class MigrationProofs
{
    // The words the proof speaks in.
    public const string WorkedOut = "worked out from the template";
    public const string MadeByIt = "a document it made";

    // What stands in the legacy text for a tag it cannot print as an answer.
    private const string Calculated = "[worked out]";
    private const string RepeatedItems = "[repeated items]";
    private const string InsertedTemplate = "[inserted template]";

    // Why a span of the legacy text was worked out from the sample answers.
    public const string FromSamples = "worked out from the sample answers";

    // The two characters a content control's tag is marked with, so that the answer for
    // it can be put in its place once the paragraph has been printed.
    private const char PlaceStart = '\u0001';
    private const char PlaceEnd = '\u0002';

    /// <summary>
    /// Sample answers for every question, the same ones the sample documents were
    /// written from, so <c>/check</c> is testing a template against the only honest
    /// answers there are.
    /// </summary>
    public static Dictionary<string, string> SampleAnswers(Template form)
    {
        Dictionary<string, string> answers = new(StringComparer.Ordinal);
        foreach (TemplateField field in form.Fields)
        {
            if (field.Type == "list")
            {
                // Each list gets two items, s1 and s2, whose cells come from Sample with item
                // numbers 1 and 2, such as "Party 1" and "Party 2". SampleOf assumes this count of
                // 2.
                var items = Enumerable.Range(1, 2).Select(
                    n => new
                    {
                        id = $"s{n}",
                        values = field.Fields.ToDictionary(item => item.Id, item => Sample(item, n)),
                    });
                answers[field.Id] = JsonSerializer.Serialize(items);
            }
            else if (field.Compute is null)
            {
                // A field with a Compute gets no answer here.
                answers[field.Id] = Sample(field, 0);
            }
        }

        return answers;
    }

    /// <summary>
    /// The named cell is the first text or longText cell, else the first cell, else none.
    /// </summary>
    private static TemplateField? Named(TemplateField list) =>
        list.Fields.FirstOrDefault(item => item.Type is "text" or "longText")
        ?? (list.Fields.Count > 0 ? list.Fields[0] : null);

    /// <summary>
    /// Overlays the answers an agent actually gave, so <c>/check</c> proves what this
    /// document says instead of the same sample answers the generator would have used.
    /// </summary>
    public static void Given(
        Template form,
        Dictionary<string, string> answers,
        IReadOnlyList<MigrationProofAnswer> given)
    {
        foreach (MigrationProofAnswer answer in given)
        {
            // Fields are matched by label only. A label with no uncomputed field is skipped, and a
            // later answer for the same label replaces an earlier one.
            TemplateField? field = form.Fields.FirstOrDefault(candidate =>
                candidate.Label == answer.Label && candidate.Compute is null);
            if (field is null)
            {
                continue;
            }

            // An enum answer is matched to an option label ignoring case and stored as that
            // option's code. An unmatched answer is kept as given. Anything but "yes" (trimmed,
            // any case), including an empty answer, becomes "No".
            answers[field.Id] = field.Type switch
            {
                "enum" => field.Options.FirstOrDefault(option =>
                              string.Equals(option.Label, answer.Value, StringComparison.OrdinalIgnoreCase))?.Code
                          ?? answer.Value,
                "bool" => answer.Value.Trim().Equals("yes", StringComparison.OrdinalIgnoreCase) ? "Yes" : "No",
                "list" => JsonSerializer.Serialize(answer.Value.Split(
                    ';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(
                    (first, n) => new
                    {
                        id = $"s{n + 1}",
                        values = field.Fields.Select(item => new
                        {
                            item.Id,
                            Value = ReferenceEquals(item, Named(field)) ? first : Sample(item, n + 1),
                        }).ToDictionary(pair => pair.Id, pair => pair.Value),
                    })),
                _ => answer.Value,
            };
        }
    }

    private static string Sample(TemplateField field, int item) => field.Type switch
    {
        "bool" => "Yes",

        "enum" => field.Options.Count > 0 ? field.Options[0].Code ?? string.Empty : string.Empty,

        // Fixed dates so a later template does not start to differ simply because a year
        // went past.
        "date" => "2026-11-10",

        // Different on purpose, so that a field printed in the wrong place is visible.
        "money" => "1500",
        "number" => "12",
        _ => item == 0 ? field.Label + " (sample)" : $"{field.Label} {item}",
    };

    /// <summary>
    /// The answers the proof shows alongside the template, each as the question's label
    /// and the answer given. A choice shows its label, and a list shows the named cell of
    /// each of its items.
    /// </summary>
    public static IReadOnlyList<MigrationProofAnswer> Shown(
        Template form,
        IReadOnlyDictionary<string, string> answers) =>
        [
            .. form.Fields
                .Where(field => answers.ContainsKey(field.Id))
                .Select(field =>
                {
                    var label = field.Label;
                    // A list shows each item's named cell joined by "; ", the form Given splits
                    // back into items. An item without that cell shows an empty entry.
                    var value = field.Type switch
                    {
                        "enum" => field.Options.FirstOrDefault(option => option.Code == answers[field.Id])
                                      ?.Label
                                  ?? answers[field.Id],
                        "list" => string.Join("; ", MigrationProofs.Items(answers[field.Id]).Select(values =>
                            MigrationProofs.Named(field) is { } first && values.TryGetValue(first.Id, out var cell)
                                ? cell
                                : string.Empty)),
                        _ => answers[field.Id],
                    };
                    var shown = new MigrationProofAnswer(label, value)
                    {
                        Kind = field.Type switch
                        {
                            "enum" => "choice",
                            "bool" => "yesNo",
                            "list" => "list",
                            _ => "text",
                        },
                    };
                    if (field.Type == "enum")
                    {
                        shown = shown with { Options = [.. field.Options.Select(option => option.Label)] };
                    }

                    return shown;
                }),
        ];

    /// <summary>
    /// The document as the paragraphs it asks for. Empty paragraphs are left out: what is
    /// compared is what somebody reading the template would take to say, not how it had
    /// been spaced out. A field's instruction, and the result of a field Word lays out
    /// itself, are not counted as text.
    /// </summary>
    public static IReadOnlyList<string> Paragraphs(byte[] docx)
    {
        using var stream = new MemoryStream(docx, writable: false);
        using var document = WordprocessingDocument.Open(stream, isEditable: false, WordFile.Settings);
        // A paragraph under an mc:Fallback repeats what the matching Choice already holds, so
        // reading both would count the same words twice.
        var body = (document.MainDocumentPart?.Document?.Body?.Descendants<DocumentFormat.OpenXml.Wordprocessing.Paragraph>()
            ?? Array.Empty<DocumentFormat.OpenXml.Wordprocessing.Paragraph>()).Where(paragraph => !paragraph.Ancestors().Any(ancestor => ancestor.LocalName == "Fallback"));
        // The open-field stack is shared by all paragraphs, because a complex field can begin in
        // one paragraph and end in a later one. Text in between is judged by the fields still
        // open.
        var fields = new Stack<OpenField>();
        var paragraphs = new List<string>();
        foreach (var paragraph in body)
        {
            var squashed = Squashed(OwnText(paragraph, fields));
            if (squashed.Length > 0)
            {
                paragraphs.Add(squashed);
            }
        }

        return paragraphs;
    }

    /// <summary>A field in force while walking a paragraph, and where its code text has come to.</summary>
    private sealed class OpenField
    {
        // Only a hidden field's own result is left out, which is how a page number stays
        // out of the paragraphs: Word lays it out, and nothing wrote it.
        public bool Hidden { get; set; }

        public System.Text.StringBuilder Code { get; } = new();

        public bool InCode { get; set; } = true;
    }

    // The fields Word draws from the finished document rather than from an answer.
    [System.Text.RegularExpressions.GeneratedRegex("^\\s*(TOC|TOA|INDEX|PAGEREF|PAGE|NUMPAGES|SECTIONPAGES|SECTION|STYLEREF)\\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
    private static partial Regex LayoutField();

    /// <summary>
    /// One paragraph's own text, without the text of a paragraph nested inside it, a
    /// field's code, or the result of a field Word lays out itself.
    /// </summary>
    private static string OwnText(DocumentFormat.OpenXml.Wordprocessing.Paragraph paragraph, Stack<OpenField> fields)
    {
        var text = new StringBuilder();
        // Descendants also reaches paragraphs nested in this one, such as one in a text box. The
        // outer walk in Paragraphs reaches those in turn, so skipping them here means each node is
        // counted once.
        foreach (var node in paragraph.Descendants())
        {
            // A node whose nearest paragraph is another one is read from that paragraph.
            if (node.Ancestors<DocumentFormat.OpenXml.Wordprocessing.Paragraph>().FirstOrDefault() != paragraph)
            {
                continue;
            }

            switch (node)
            {
                case DocumentFormat.OpenXml.Wordprocessing.FieldChar { FieldCharType.Value: var kind }:
                    // A separate or end character with no open field is ignored rather than
                    // popping an empty stack.
                    if (kind == DocumentFormat.OpenXml.Wordprocessing.FieldCharValues.Begin)
                    {
                        fields.Push(new OpenField());
                    }
                    else if (kind == DocumentFormat.OpenXml.Wordprocessing.FieldCharValues.Separate && fields.Count > 0)
                    {
                        fields.Peek().InCode = false;
                        // The code is only complete once the separator arrives, so this is the
                        // first point at which a layout field can be recognised.
                        fields.Peek().Hidden = LayoutField().IsMatch(fields.Peek().Code.ToString());
                    }
                    else if (kind == DocumentFormat.OpenXml.Wordprocessing.FieldCharValues.End && fields.Count > 0)
                    {
                        fields.Pop();
                    }

                    break;
                case DocumentFormat.OpenXml.Wordprocessing.FieldCode code:
                    // A field's code is what Word reads to know what to draw, not text.
                    if (fields.Count > 0)
                    {
                        // Code goes to the innermost open field only, so a nested field's
                        // instruction never changes whether the outer field matches LayoutField.
                        fields.Peek().Code.Append(code.Text);
                    }

                    break;
                case DocumentFormat.OpenXml.Wordprocessing.Text plain:
                    // A simple field (<c>w:fldSimple</c>) keeps its instruction as an
                    // attribute, so a layout one is found from the run's ancestors.
                    if (!fields.Any(field => field.InCode || field.Hidden)
                        && !plain.Ancestors<DocumentFormat.OpenXml.Wordprocessing.SimpleField>()
                            .Any(simple => LayoutField().IsMatch(simple.Instruction?.Value ?? string.Empty)))
                    {
                        // Text counts only while no open field is still in its code or is a layout
                        // field. An outer layout field therefore also hides the results of every
                        // field nested in it.
                        text.Append(plain.Text);
                    }

                    break;
            }
        }

        return text.ToString();
    }

    // Collapsed so a space typed at either end of a cell reads the same as none.
    [System.Text.RegularExpressions.GeneratedRegex("\\s+")]
    private static partial Regex Space();

    /// <summary>
    /// For example, "  a \n b " becomes "a b".
    /// </summary>
    private static string Squashed(string text) => Space().Replace(text, " ").Trim();

    /// <summary>
    /// The template's own document as the old system prints it for the sample answers,
    /// with every tag it could not answer shown as worked out.
    /// </summary>
    public static IReadOnlyList<string> Legacy(
        MarkupGrammar grammar,
        byte[] source,
        Template form,
        IReadOnlyDictionary<string, string> answers,
        IReadOnlyDictionary<string, string> printed)
    {
        var ours = new List<string>();
        // Every marked tag becomes the same placeholder here, while Prove puts in what the sample
        // answers make of it.
        ours.AddRange(Marked(grammar, source, form, answers, printed)
            .Select(line => WorkedOutTag().Replace(line, Calculated)));
        return ours;
    }

    /// <summary>
    /// What a tag the legacy printing could not answer says for the sample answers: a
    /// count, a chosen wording, a single named answer, a date, or the tag's own words.
    /// </summary>
    private static string SampleOf(
        MarkupGrammar grammar,
        string tag,
        Template form,
        IReadOnlyDictionary<string, string> answers,
        IReadOnlyDictionary<string, string> printed)
    {
        int CountListItems(string name)
        {
            var field = TemplateAuthoring.FieldFrom(grammar.LabelOf(name.Trim()));
            // An unnamed or unanswered list counts as 2, the number of items SampleAnswers makes.
            // An answer that is not a list counts as 0.
            return field is not null && answers.TryGetValue(field, out var raw)
                ? Items(raw).Count()
                : 2;
        }

        // Plural and When are tried before Count, because both contain a count(...) that Count
        // would also match.
        if (Plural().Match(tag) is { Success: true } plural)
        {
            // Only a count of exactly one takes the singular wording. Zero takes the plural.
            return CountListItems(plural.Groups["list"].Value) == 1 ? plural.Groups["one"].Value : plural.Groups["many"].Value;
        }

        if (When().Match(tag) is { Success: true } when)
        {
            var count = CountListItems(when.Groups["list"].Value);
            var limit = int.Parse(when.Groups["n"].Value, CultureInfo.InvariantCulture);
            var holds = when.Groups["op"].Value switch
            {
                ">" => count > limit,
                "<" => count < limit,
                ">=" => count >= limit,
                "<=" => count <= limit,
                _ => count == limit,
            };
            // "=", the only operator left, tests equality. The chosen wording loses its quotes, so
            // When(count(x) > 1, 'several', 'one') with two items gives several.
            return (holds ? when.Groups["then"] : when.Groups["else"]).Value.Trim(['\'', '"']);
        }

        // A repeated table's own row numbering.
        if (tag.Contains("position()", StringComparison.OrdinalIgnoreCase))
        {
            return "1";
        }

        if (Then().Match(tag) is { Success: true } then)
        {
            return then.Groups["then"].Value;
        }

        // How many, as a word where the tag asks for words and as digits otherwise.
        if (Count().Match(tag) is { Success: true } howMany)
        {
            var total = CountListItems(howMany.Groups["list"].Value);
            // The count is clamped to the last word, so 12 becomes "ten".
            return tag.Contains("nine", StringComparison.OrdinalIgnoreCase)
                || tag.Contains("words", StringComparison.OrdinalIgnoreCase)
                    ? Words[Math.Min(total, Words.Length - 1)]
                    : total.ToString(CultureInfo.InvariantCulture);
        }

        // A single named answer, and only when the tag says nothing else is happening
        // to it: "+" and "*" say calculate, "/" says a date's components, and "upper"
        // says shout.
        var mentioned = Names().Matches(tag)
            .Select(name => TemplateAuthoring.FieldFrom(grammar.LabelOf(name.Value)))
            .OfType<string>()
            .Where(printed.ContainsKey)
            .Distinct()
            .ToList();
        // Only names that map to a field with a printed answer count, and the same field named
        // twice counts once.
        if (mentioned is [var one] && tag.IndexOfAny(['+', '*', '/']) < 0)
        {
            return tag.Contains("upper", StringComparison.OrdinalIgnoreCase)
                || tag.Contains("LIKE THIS", StringComparison.Ordinal)
                    ? printed[one].ToUpperInvariant()
                    : printed[one];
        }

        // Dates are tried after single names, so a tag naming one printed date field shows that
        // answer. Only other date tags get the fixed wording, which is Sample's "2026-11-10"
        // written out.
        if (Dated().IsMatch(tag))
        {
            return "10 November 2026";
        }

        // A tag that is only words stands for an answer named by them.
        if (WordsOnly().Match(tag) is { Success: true } words)
        {
            // This matches the "Label (sample)" form Sample gives an unnumbered field. For
            // example, "[Client name]" gives "Client name (sample)".
            return words.Groups["words"].Value + " (sample)";
        }

        // This is the money sample 1500, written with a thousands separator.
        return "1,500";
    }

    // A tag the legacy printing could not answer, marked so the proof can find it.
    [System.Text.RegularExpressions.GeneratedRegex("\u0003(?<tag>[^\u0004]*)\u0004")]
    private static partial Regex WorkedOutTag();

    /// <summary>
    /// The text the document in <paramref name="source" /> prints for the sample answers,
    /// paragraph by paragraph, as the legacy renderer would print it. A document that
    /// prints through Word fields is imported first and then read the same way.
    /// </summary>
    private static IReadOnlyList<string> Marked(
        MarkupGrammar grammar,
        byte[] source,
        Template form,
        IReadOnlyDictionary<string, string> answers,
        IReadOnlyDictionary<string, string> printed)
    {
        // The source is copied into an expandable stream because the document is opened for
        // editing. The caller's bytes stay as they were.
        using var stream = new MemoryStream();
        stream.Write(source);
        using var document = WordprocessingDocument.Open(stream, isEditable: true, WordFile.Settings);
        var body = document.MainDocumentPart?.Document?.Body;
        if (body is null)
        {
            return [];
        }

        // The imported document is read by this same method.
        if (grammar.PrintsThroughFields && WordFieldImporter.HasPlaces(document))
        {
            using var imported = new MemoryStream(new WordFieldImporter().Import(
                new MemoryStream(stream.ToArray(), writable: false),
                new ImportContext { TemplateId = form.Id }).Docx);
            return Marked(grammar, imported.ToArray(), form, answers, printed);
        }

        grammar.Rewrite(document);
        MarkupTemplateImporter.Normalise(grammar, body);
        // Every paragraph, nested ones included, is one line of the tape, in document order.
        var tape = body.Descendants<DocumentFormat.OpenXml.Wordprocessing.Paragraph>().Select(Typed).ToList();
        var output = new List<string>();
        new Evaluation(grammar, form, answers, printed, tape, output).Run(0, tape.Count, []);
        // Lines are squashed and empty ones dropped, as in Paragraphs, so the two lists can be set
        // side by side.
        return [.. output.Select(Squashed).Where(text => text.Length > 0)];
    }

    /// <summary>
    /// A paragraph's typed text, with every tagged content control in it marked by its tag
    /// so that its answer can be put in its place.
    /// </summary>
    private static string Typed(DocumentFormat.OpenXml.Wordprocessing.Paragraph paragraph) =>
        string.Concat(paragraph.ChildElements.Select(child => child switch
        {
            DocumentFormat.OpenXml.Wordprocessing.SdtRun control
                when control.SdtProperties?.GetFirstChild<DocumentFormat.OpenXml.Wordprocessing.Tag>()?.Val?.Value is { } tag
                => $"{PlaceStart}{tag}{PlaceEnd}",
            DocumentFormat.OpenXml.Wordprocessing.Run run when ParagraphRuns.Typed(paragraph).Contains(run)
                => ParagraphRuns.TextOf(run),
            _ => string.Empty,
        }));

    // A content control's tag, as Typed marks it.
    [System.Text.RegularExpressions.GeneratedRegex("\u0001(?<id>[^\u0002]*)\u0002")]
    private static partial Regex Place();

    /// <summary>The items of a list answer, each as its cells by field id; none if the answer is not a list.</summary>
    private static IEnumerable<Dictionary<string, string>> Items(string json)
    {
        List<JsonElement>? items;
        try
        {
            items = JsonSerializer.Deserialize<List<JsonElement>>(json);
        }
        catch (JsonException)
        {
            items = null;
        }

        // Invalid JSON or a JSON null yields no items, and an element without an object "values"
        // is skipped.
        foreach (var item in items ?? new List<JsonElement>())
        {
            if (item.TryGetProperty("values", out var values) && values.ValueKind == JsonValueKind.Object)
            {
                // JsonElement.ToString gives a string's own text and any other value as raw JSON.
                yield return values.EnumerateObject().ToDictionary(value => value.Name, value => value.Value.ToString());
            }
        }
    }

    /// <summary>
    /// Spelled-out words zero to ten are the house word for a count; a larger one is
    /// spoken as ten.
    /// </summary>
    private static readonly string[] Words = ["zero", "one", "two", "three", "four", "five", "six", "seven", "eight", "nine", "ten"];

    /// <summary>
    /// What the document says once the proof has interpreted it the way the old system
    /// would for the same answers: the legacy text, the made document's paragraphs, and
    /// every span the proof worked out or left as typed.
    /// </summary>
    public sealed record Proved(
        IReadOnlyList<string> Legacy,
        IReadOnlyList<string> Made,
        IReadOnlyList<MigrationProofSpan> Kept);

    /// <summary>
    /// The legacy text for the sample answers, with every tag it could not answer replaced
    /// by what the sample answers make of it, and the paragraphs of the document made from
    /// it, with every span that was worked out or left as typed recorded.
    /// </summary>
    public static Proved Prove(
        MarkupGrammar grammar,
        byte[] source,
        Template form,
        IReadOnlyDictionary<string, string> answers,
        IReadOnlyDictionary<string, string> printed,
        IReadOnlyList<string> made)
    {
        var kept = new List<MigrationProofSpan>();
        var legacy = Marked(grammar, source, form, answers, printed)
            .Select((line, i) =>
            {
                // Each marked tag is replaced by what the sample answers make of it, and
                // recorded as worked out.
                var reading = new StringBuilder();
                var at = 0;
                foreach (Match match in WorkedOutTag().Matches(line))
                {
                    reading.Append(line, at, match.Index - at);
                    var answer = SampleOf(grammar, match.Groups["tag"].Value, form, answers, printed);
                    // The span starts where the answer begins in the rewritten line, not in the
                    // marked one.
                    kept.Add(new MigrationProofSpan("legacy", i, reading.Length, answer.Length, FromSamples));
                    reading.Append(answer);
                    at = match.Index + match.Length;
                }

                reading.Append(line, at, line.Length - at);

                var text = reading.ToString();
                // Placeholders are found in the finished line, and every occurrence is recorded.
                foreach (var clean in new[] { RepeatedItems, InsertedTemplate })
                {
                    var where = text.IndexOf(clean, StringComparison.Ordinal);
                    while (where >= 0)
                    {
                        kept.Add(new MigrationProofSpan("legacy", i, where, clean.Length, "worked out by the old system"));
                        where = text.IndexOf(clean, where + clean.Length, StringComparison.Ordinal);
                    }
                }

                return text;
            })
            .ToList();

        // Every tag the made document still holds.
        for (var i = 0; i < made.Count; i++)
        {
            foreach (Match match in grammar.Tags.Matches(made[i]))
            {
                kept.Add(new MigrationProofSpan("made", i, match.Index, match.Length, "left as typed in the draft"));
            }
        }

        return new Proved(legacy, made, kept);
    }

    private static bool Typed(MarkupToken token) =>
        token.Gist == MarkupGists.DraftingNote || token.Gist == MarkupGists.Figure;

    [System.Text.RegularExpressions.GeneratedRegex("\\bCOUNT\\s*\\(\\s*(?<list>[A-Za-z_][\\w .]*?)\\s*\\)", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
    private static partial Regex Count();

    [System.Text.RegularExpressions.GeneratedRegex("date|\\btoday\\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
    private static partial Regex Dated();

    [System.Text.RegularExpressions.GeneratedRegex("[A-Za-z_][\\w]*")]
    private static partial Regex Names();

    [System.Text.RegularExpressions.GeneratedRegex("\\bPlural\\s*\\(\\s*count\\s*\\(\\s*(?<list>\\w+)\\s*\\)\\s*,\\s*['\"](?<one>[^'\"]*)['\"]\\s*,\\s*['\"](?<many>[^'\"]*)['\"]", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
    private static partial Regex Plural();

    [System.Text.RegularExpressions.GeneratedRegex("\\bWhen\\s*\\(\\s*count\\s*\\(\\s*(?<list>\\w+)\\s*\\)\\s*(?<op>>=|<=|>|<|=)\\s*(?<n>\\d+)\\s*,\\s*(?<then>[^,()]+?)\\s*,\\s*(?<else>[^,()]+?)\\s*\\)", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
    private static partial Regex When();

    [System.Text.RegularExpressions.GeneratedRegex("\\bThen\\s+\"(?<then>[^\"]*)\"", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
    private static partial Regex Then();

    [System.Text.RegularExpressions.GeneratedRegex("^\\W*(?<words>[A-Za-z][A-Za-z0-9 ]*?)\\W*$")]
    private static partial Regex WordsOnly();

    /// <summary>One item of a repeated list while its body is printed: the list's field, the alias its tags use, and the item's cells.</summary>
    private sealed record Scope(string List, string? Alias, Dictionary<string, string> Values);

    /// <summary>Prints a document's paragraphs the way the legacy renderer does, for the given answers.</summary>
    private sealed partial class Evaluation(
        MarkupGrammar grammar,
        Template form,
        IReadOnlyDictionary<string, string> answers,
        IReadOnlyDictionary<string, string> printed,
        List<string> tape,
        List<string> output)
    {
        /// <summary>
        /// The structural token that is <paramref name="line" />: a paragraph that is other
        /// text with one written inside it is not one.
        /// </summary>
        private MarkupToken? Marker(int line)
        {
            var tags = grammar.Tags.Matches(tape[line]);
            // A line with more than one tag, or with other text around its tag, is ordinary text
            // and goes to Print.
            if (tags.Count != 1 || tape[line].Trim() != tags[0].Value.Trim())
            {
                return null;
            }

            var token = grammar.Read(tags[0]);
            return token.Structural ? token : null;
        }

        /// <summary>Prints the structure between <paramref name="from" /> and <paramref name="to" />, as the legacy renderer does.</summary>
        public void Run(int from, int to, List<Scope> scopes)
        {
            for (var i = from; i < to; i++)
            {
                var token = Marker(i);

                // Text prints line by line; a marker that opens no block prints nothing.
                if (token is not { Opens: true })
                {
                    // A closing or continuing marker met here, outside its block, prints nothing.
                    if (Marker(i) is null)
                    {
                        output.Add(Print(tape[i], scopes));
                    }

                    continue;
                }

                // The first branch carries the opening token itself. A branch is taken when it is
                // an Else or its own condition holds, and only the first such branch runs.
                var (branches, end) = Branches(i, to);
                switch (token.Kind)
                {
                    case MarkupKind.Repeat:
                        var field = TemplateAuthoring.FieldFrom(grammar.LabelOf(token.Name)) ?? string.Empty;
                        // An unanswered list, or an answer that is not a list, runs the body zero
                        // times. Each pass gets a fresh copy of the scopes, so one item's scope
                        // never leaks into the next.
                        foreach (var values in answers.TryGetValue(field, out var raw) ? Items(raw) : [])
                        {
                            // A record is named by its own alias; the list is named too,
                            // because that is how a tag says which table it is for.
                            Run(i + 1, end, [.. scopes, new Scope(field, token.Alias, values)]);
                        }

                        break;

                    default:
                        var rule = branches.FirstOrDefault(branch =>
                            branch.Token.Kind is MarkupKind.Else
                            || (branch.Token.Condition?.Holds(variable => Raw(variable, scopes)) ?? false));
                        if (rule is not null)
                        {
                            Run(rule.Start, rule.End, scopes);
                        }

                        break;
                }

                // Jumping to the close means the loop's increment steps past the close's own line.
                // With no close, end equals to and the loop stops.
                i = end;
            }
        }

        /// <summary>A block's own tokens, with the body of each: between one opening and its close, returned with the close's own line.</summary>
        private (List<Branch> Branches, int End) Branches(int open, int to)
        {
            var branches = new List<Branch>();
            var depth = 0;
            var token = Marker(open)!;
            var start = open + 1;
            for (var i = open + 1; i < to; i++)
            {
                var marker = Marker(i);
                if (marker is null)
                {
                    continue;
                }

                if (marker.Opens)
                {
                    depth++;
                }
                else if (marker.Kind is MarkupKind.End)
                {
                    // The test sees the depth before it is lowered, so only a close at depth zero
                    // ends this block. A nested close just lowers the depth.
                    if (depth-- == 0)
                    {
                        branches.Add(new Branch(token, start, i));
                        return (branches, i);
                    }
                }
                else if (depth == 0)
                {
                    // An ElseIf or Else at depth zero ends the current branch and starts the next
                    // one under its own token.
                    branches.Add(new Branch(token, start, i));
                    token = marker;
                    start = i + 1;
                }
            }

            // Without a close, the last branch runs to the end of the range, and the block is
            // taken to end there too.
            branches.Add(new Branch(token, start, to));
            return (branches, to);
        }

        /// <summary>One line, with every tag it has in it replaced by what the legacy system prints.</summary>
        private string Print(string text, List<Scope> scopes)
        {
            // A list written inside one sentence is joined into it first.
            text = Sentences(text);

            var answer = new StringBuilder();
            // Each inline If pushes (Shown, Taken). Shown says whether its current branch prints,
            // and Taken says whether any of its branches already has. A later ElseIf or Else is
            // shown only if no branch before it was.
            var rules = new Stack<(bool Shown, bool Taken)>();
            var at = 0;
            foreach (Match match in grammar.Tags.Matches(text))
            {
                // Text before a tag is copied only when every enclosing inline rule is showing.
                if (rules.All(rule => rule.Shown))
                {
                    answer.Append(text, at, match.Index - at);
                }

                at = match.Index + match.Length;
                var token = grammar.Read(match);
                switch (token.Kind)
                {
                    case MarkupKind.Field:
                        if (rules.All(rule => rule.Shown))
                        {
                            answer.Append(Value(token.Name, scopes));
                        }

                        break;

                    case MarkupKind.If:
                        var shown = token.Condition?.Holds(variable => Raw(variable, scopes)) == true;
                        rules.Push((shown, shown));
                        break;

                    case MarkupKind.ElseIf:
                    case MarkupKind.Else:
                        // An Else or ElseIf with no If open in this line is ignored.
                        if (rules.Count <= 0)
                        {
                            break;
                        }

                        var (_, finished) = rules.Pop();
                        var taken = !finished
                            && (token.Kind is MarkupKind.Else
                                || (token.Condition?.Holds(variable => Raw(variable, scopes)) ?? false));
                        rules.Push((taken, finished || taken));
                        break;

                    case MarkupKind.End:
                        if (rules.Count > 0)
                        {
                            rules.Pop();
                        }

                        break;

                    // A comment or a choice list says nothing the document prints.
                    case MarkupKind.Comment:
                    case MarkupKind.Choices:
                        break;
                    default:
                        if (rules.All(rule => rule.Shown))
                        {
                            answer.Append(token.Kind switch
                            {
                                // What the old renderer writes for a repeated section or
                                // an inserted template.
                                MarkupKind.Repeat => RepeatedItems,
                                MarkupKind.Clause => InsertedTemplate,

                                // A drafting note or figure is left as it was written.
                                _ when Typed(token) => match.Value,

                                // Any other tag is marked, so the proof can work out what
                                // it says.
                                _ => "\u0003" + match.Value + "\u0004",
                            });
                        }

                        break;
                }
            }

            if (rules.All(rule => rule.Shown))
            {
                // The tail follows the same rule. A place marker in text that was never copied
                // never reaches the replacement below. A place that neither a scope nor a printed
                // answer fills becomes empty.
                answer.Append(text, at, text.Length - at);
            }

            // Each content control marked in the line is replaced by its answer.
            return Place().Replace(answer.ToString(), place =>
                Item(place.Groups["id"].Value, scopes)
                ?? (printed.TryGetValue(place.Groups["id"].Value, out var value) ? value : string.Empty));
        }

        /// <summary>
        /// A list written inside one sentence, as a repeat holding one field and its close:
        /// its items are joined into the sentence, with the separator the document wrote
        /// after each, or else as the list's picture joins them (a comma between and "and"
        /// before the last by default).
        /// </summary>
        private string Sentences(string text)
        {
            var tags = grammar.Tags.Matches(text).Select(match => (match, grammar.Read(match))).ToList();
            // The tags are walked from the end, so each splice only moves text after the tags
            // still to be checked, and their indexes stay valid. A triple can never share a tag
            // with the one just spliced, because that would need the repeat to be a field or an
            // end.
            for (var i = tags.Count - 3; i >= 0; i--)
            {
                // Only a repeat, one field and the repeat's close (or an unqualified close)
                // qualify, with nothing but whitespace between the repeat and the field.
                if (tags[i].Item2.Kind is not MarkupKind.Repeat
                    || tags[i + 1].Item2.Kind is not MarkupKind.Field
                    || tags[i + 2].Item2 is not { Kind: MarkupKind.End, Closes: null or MarkupKind.Repeat }
                    || text[(tags[i].match.Index + tags[i].match.Length)..tags[i + 1].match.Index].Trim().Length > 0)
                {
                    continue;
                }

                var after = text[(tags[i + 1].match.Index + tags[i + 1].match.Length)..tags[i + 2].match.Index];
                // Text between the field and the close must be empty or a single separator
                // character. Otherwise the tags stay, and Print handles them one at a time.
                if (after.Trim().Length > 0 && !ListSeparator().IsMatch(after))
                {
                    continue;
                }

                var (start, end) = (tags[i].match.Index, tags[i + 2].match.Index + tags[i + 2].match.Length);
                var list = TemplateAuthoring.FieldFrom(grammar.LabelOf(tags[i].Item2.Name)) ?? string.Empty;
                // A picture such as "a; b or c" gives "; " between items and " or " before the
                // last. A picture that does not match falls back to ", " and " and ".
                var picture = tags[i].Item2.Format is { } marks ? ListPicture().Match(marks.Trim()) : Match.Empty;
                var values = (answers.TryGetValue(list, out var raw) ? Items(raw) : [])
                    .Select(values => Item(tags[i + 1].Item2.Name, [new Scope(list, null, values)]) ?? string.Empty).ToList();
                var between = picture.Success ? picture.Groups["between"].Value : ", ";
                var last = picture.Success ? picture.Groups["last"].Value : " and ";
                // Values "Ann", "Bo" and "Cy" with no picture give "Ann, Bo and Cy". A separator
                // written after the field, such as "; ", follows every value, the last included:
                // "Ann; Bo; Cy; ".
                var joined = after.Trim().Length > 0
                    ? string.Concat(values.Select(value => value + after))
                    : (values.Count > 1
                        ? (values.Count == 2
                            ? values[0] + ListAnswers.BetweenTwo(last) + values[1]
                            : string.Join(between, values[..^1]) + last + values[^1])
                        : string.Concat(values));

                text = text[..start] + joined + text[end..];
            }

            return text;
        }

        [System.Text.RegularExpressions.GeneratedRegex("^a(?<between>[^abc]{1,10}?)b(?<last>.{1,12}?)c$")]
        private static partial Regex ListPicture();

        [System.Text.RegularExpressions.GeneratedRegex("^ *[,;/&] *$")]
        private static partial Regex ListSeparator();

        /// <summary>What a field prints: the item's cell, the printed answer, or else the raw answer, and empty for none.</summary>
        private string Value(string variable, List<Scope> scopes)
        {
            if (Item(variable, scopes) is { } item)
            {
                return item;
            }

            var label = grammar.LabelOf(variable);
            var field = TemplateAuthoring.FieldFrom(label);
            // A printed answer is preferred to the raw one. When neither exists, the field prints
            // empty.
            var shown = field is not null && printed.TryGetValue(field, out var text) ? text : Raw(variable, scopes);
            return shown ?? string.Empty;
        }

        /// <summary>A value a scope answers, or <see langword="null" /> if none does and the answers should.</summary>
        private string? Item(string variable, List<Scope> scopes)
        {
            // The innermost scope is asked first, so a nested repeat's cells hide an outer scope's
            // cells of the same name. A scope whose alias the variable does not use is passed
            // over, and the next scope out is tried.
            foreach (var scope in scopes.AsEnumerable().Reverse())
            {
                var tag = variable;
                if (scope.Alias is { } alias)
                {
                    if (variable == alias)
                    {
                        // The bare alias stands for the record itself and prints the first cell
                        // its dictionary yields.
                        return scope.Values.Values.FirstOrDefault();
                    }

                    if (!variable.StartsWith(alias + ".", StringComparison.Ordinal))
                    {
                        continue;
                    }

                    tag = variable[(alias.Length + 1)..];
                }

                // A record's cell, by its field id or by the tag itself, either alone or
                // following the list's id.
                foreach (var key in new[] { TemplateAuthoring.FieldFrom(grammar.LabelOf(tag)), tag }
                             .OfType<string>().Where(id => id.Length > 0))
                {
                    // A cell can also be stored under the list id followed by the key with its
                    // first letter capitalised. For example, list "parties" and key "name" look up
                    // "partiesName". Reading key[0] is why empty keys are filtered out.
                    if (scope.Values.TryGetValue(key, out var value)
                        || scope.Values.TryGetValue(scope.List + char.ToUpperInvariant(key[0]) + key[1..], out value))
                    {
                        return value;
                    }
                }
            }

            return null;
        }

        /// <summary>The value a condition is tested against: the answer, with a choice given by its label.</summary>
        private string? Raw(string variable, List<Scope> scopes)
        {
            if (Item(variable, scopes) is { } item)
            {
                return item;
            }

            var label = grammar.LabelOf(variable);
            var field = TemplateAuthoring.FieldFrom(label);
            if (field is null || !answers.TryGetValue(field, out var answer))
            {
                return null;
            }

            var asked = form.Field(field);
            // A choice is given by its label, so a condition written against an option's label
            // matches.
            return asked?.Type == "enum"
                ? asked.Options.FirstOrDefault(option => option.Code == answer)?.Label ?? answer
                : answer.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>A legacy block's token, and the lines from <paramref name="Start" /> up to <paramref name="End" /> that it governs.</summary>
        private sealed record Branch(MarkupToken Token, int Start, int End);
    }
}
