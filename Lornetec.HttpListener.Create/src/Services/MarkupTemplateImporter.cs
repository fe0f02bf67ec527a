namespace Lornetec.HttpListener.Create.Services;

using System.IO;
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Lornetec.HttpListener.Create.Configuration;
using Lornetec.HttpListener.Create.Extensibility;

/// <summary>
/// Imports a Word file whose markup follows a <see cref="MarkupGrammar"/>: its fields, conditions, repeats and alternative wordings become content controls,
/// and the form that asks for them is built beside it.
/// </summary>
/// <remarks>
/// Only the markup is changed. Markup that cannot be carried over is reported and left as it was.
/// </remarks>
public sealed partial class MarkupTemplateImporter : ITemplateImporter
{
    /// <summary>
    /// The marks around text the grammar's rewrite protected.
    /// </summary>
    private static readonly Regex Marks = new("⟦(?<in>[^⟦⟧]*)⟧|[⟦⟧]", RegexOptions.CultureInvariant);

    /// <summary>
    /// Whether the text inside a mark is itself a rule, in which case the marks are kept.
    /// </summary>
    private static readonly Regex RuleLeft = new("^(?:(?:IF|REPEAT)\\s|END$)", RegexOptions.CultureInvariant);

    /// <summary>
    /// Creates an importer for <paramref name="grammar"/>.
    /// </summary>
    public MarkupTemplateImporter(MarkupGrammar grammar)
    {
        this.Grammar = grammar;
    }

    /// <summary>The grammar this importer reads.</summary>
    public MarkupGrammar Grammar { get; }

    /// <inheritdoc/>
    public string Id => this.Grammar.Id;
    /// <inheritdoc/>
    public string Label => this.Grammar.Label;

    /// <inheritdoc/>
    public bool CanImport(string fileName, ReadOnlySpan<byte> head) => WordFile.Is(fileName, head);

    /// <inheritdoc/>
    public IEnumerable<string> SiblingsOf(string fileName) => this.Grammar.SiblingsOf(fileName);

    /// <inheritdoc/>
    public ImportAssessment Assess(Stream source, ImportContext context)
    {
        // The file is copied because it is read twice, by Tokens and by the census, and the
        // caller's stream may not seek.
        using var file = new MemoryStream();
        source.CopyTo(file);
        file.Position = 0;

        var tokens = this.Tokens(file);
        // Returning here also keeps places at one or more for the division below.
        if (tokens.Count == 0)
        {
            return ImportAssessment.None;
        }

        // Tokens read the copy to its end, so it is rewound for the census.
        file.Position = 0;
        var census = MigrationCensus.Read(file);
        // Word fields count as placed only when the grammar prints through them; they count
        // towards places either way.
        var prints = this.Grammar.PrintsThroughFields ? census.Fields : 0;
        // Example: 8 tokens of which 2 are Other, and 3 Word fields printed through fields, with
        // nothing else in the census. That gives places = 11, placed = 9 and a Score of about
        // 0.82.
        var places = tokens.Count + census.Controls + census.Bookmarks + census.Markers + census.Fields + census.LogicFields + census.MacroUnits;
        var placed = tokens.Count(token => token.Kind != MarkupKind.Other) + prints;
        var fields = tokens.Count(token => token.Kind == MarkupKind.Field) + prints;
        var conditions = tokens.Count(token => token.Kind == MarkupKind.If);
        var repeats = tokens.Count(token => token.Kind == MarkupKind.Repeat);
        var left = tokens.Count - (placed - prints);
        return new ImportAssessment
        {
            Score = (double)placed / places,
            Places = fields + conditions + repeats,
            Reads = Listed(
                (fields, this.Grammar.Label + " field", this.Grammar.Label + " fields"),
                (conditions, "condition", "conditions"),
                (repeats, "repeat", "repeats")),
            Leaves = Listed((left, "instruction it does not read", "instructions it does not read")),
        };
    }

    /// <summary>
    /// The markup tokens the Word file's stories hold, in reading order.
    /// </summary>
    public IReadOnlyList<MarkupToken> Tokens(Stream source)
    {
        // This works on a private copy opened for editing, because Rewrite changes the document
        // and the caller's stream must stay as it was.
        using var file = new MemoryStream();
        source.CopyTo(file);
        file.Position = 0;

        using var document = WordprocessingDocument.Open(file, isEditable: true, WordFile.Settings);
        this.Grammar.Rewrite(document);
        // The body is required even though only the stories are read, so a file without one is
        // rejected.
        var body = document.MainDocumentPart?.Document?.Body
            ?? throw new InvalidDataException("The Word file has no body.");

        var stories = TemplateSlots.Stories(document);
        var read = new List<MarkupToken>();
        // Tags are matched on each paragraph's joined run text, so a tag split across runs still
        // counts once. The order is story order, then document order.
        read.AddRange(stories
            .SelectMany(story => story.Descendants<Paragraph>())
            .SelectMany(paragraph => this.Grammar.Tags.Matches(ParagraphRuns.TextOf(paragraph)).Select(this.Grammar.Read)));
        return [.. read];
    }

    /// <summary>
    /// Kinds with no count are left out.
    /// </summary>
    private static List<string> Listed(params (int Count, string Singular, string Plural)[] counts) =>
        counts.Where(count => count.Count > 0).Select(count => MigrationCensus.Count(count.Count, count.Singular, count.Plural)).ToList();

    /// <inheritdoc/>
    public ImportResult Import(Stream source, ImportContext context)
    {
        using var working = new MemoryStream();
        source.CopyTo(working);

        var printedByFields = new List<TemplateField>();
        var notes = new List<string>();
        var findings = new List<ImportNote>();
        if (this.Grammar.PrintsThroughFields)
        {
            // When the grammar prints through Word fields, the field importer runs first and its
            // output replaces the working bytes; everything after this works on that output. The
            // check and the import each read their own read-only copy, so the working copy is untouched
            // until it is overwritten.
            working.Position = 0;
            using var check = WordprocessingDocument.Open(new MemoryStream(working.ToArray(), writable: false), isEditable: false, WordFile.Settings);
            if (WordFieldImporter.HasPlaces(check))
            {
                var imported = new WordFieldImporter().Import(new MemoryStream(working.ToArray(), writable: false), context);
                // The stream is truncated before writing so that no tail of the original bytes
                // survives. The write leaves the position at the end, hence the reset below.
                working.SetLength(0);
                working.Write(imported.Docx);
                notes.AddRange(imported.Notes);
                findings.AddRange(ImportFindings.Of(imported));
                // These are kept so Adopt can rename the ones inside repeats and Form can keep
                // them as fields.
                printedByFields.AddRange(imported.Form?.Fields ?? []);
            }
        }

        working.Position = 0;
        var work = new Work(this.Grammar, this.Grammar.Declared(context));
        using (var document = WordprocessingDocument.Open(working, isEditable: true, WordFile.Settings))
        {
            var body = document.MainDocumentPart?.Document?.Body
                ?? throw new InvalidDataException("The Word file has no body.");
            // Order matters here. The grammar's rewrite runs first so every later step matches the
            // same tags. Normalise then puts structural tags on lines of their own so Structure
            // can find them. Structure must wrap repeats before Inline, because Inline tells
            // whether a line is repeated from the "repeat:" tags Structure leaves.
            this.Grammar.Rewrite(document);
            Normalise(this.Grammar, body);
            // Normalise and Structure see only the body, so a rule in a header or footer never
            // becomes a region or a repeat. Inline below still reads every story.
            work.Structure(body);

            // The instructions are turned into content controls, numbered on from the highest identifier the file already uses.
            var stories = TemplateSlots.Stories(document).ToList();
            // Example: controls numbered 4 and 17 make 18 the first new identifier, and a file
            // with none starts at 1. Identifiers are counted across all stories, so a new header
            // control never shares one with the body.
            var nextId = stories.SelectMany(story => story.Descendants<SdtId>()).Select(id => id.Val?.Value ?? 0).DefaultIfEmpty(0).Max() + 1;
            // Adopt runs after Structure and Inline because it decides from the wrapped repeats
            // whether a place printed by fields sits in a list.
            work.Inline(stories, ref nextId);
            work.Adopt(stories, [.. printedByFields.Select(field => field.Id)]);

            // Text the grammar protected with marks is printed without them, unless it is itself a rule.
            foreach (var text in stories.SelectMany(story => story.Descendants<Text>()).Where(text => text.Text.IndexOfAny(['⟦', '⟧']) >= 0))
            {
                // Marks are matched inside each Text element on its own. A pair split across runs
                // is therefore not seen as a pair, and both halves are dropped as lone marks, even
                // around a rule. Example: "⟦IF x⟧" stays as it is, while "⟦END of term⟧" prints
                // "END of term", since a bare END must be all the mark holds.
                text.Text = Marks.Replace(text.Text, mark => mark.Groups["in"].Success
                    ? RuleLeft.IsMatch(mark.Groups["in"].Value) ? mark.Value : mark.Groups["in"].Value
                    : string.Empty);
            }

            // The parts changed here are saved explicitly before the document closes into the working copy,
            // which is read by ToArray below.
            document.MainDocumentPart!.Document!.Save();
            foreach (var part in document.MainDocumentPart.HeaderParts)
            {
                part.Header?.Save();
            }

            foreach (var part in document.MainDocumentPart.FooterParts)
            {
                part.Footer?.Save();
            }
        }

        // The rules the file wrote are transcribed into the form that asks the questions.
        var (fields, regions) = work.Form(printedByFields);
        findings.AddRange(work.Findings(regions));
        return new ImportResult
        {
            Docx = working.ToArray(),
            Form = fields.Count == 0 && regions.Count == 0 ? null : new Template
            {
                Id = context.TemplateId,
                Name = Path.GetFileNameWithoutExtension(context.FileName) is { Length: > 0 } name ? name : context.TemplateId,
                Version = 0,
                Fields = fields,
                Regions = regions,
            },
            Notes = [.. findings.Where(finding => finding.Confidence != ImportConfidence.Carried).Select(finding => finding.Text)],
            Findings = findings,
        };
    }

    /// <summary>
    /// Moves a structural tag that shares its line with other text onto a paragraph of its own, where the rest of its group stands on lines of their own.
    /// </summary>
    public static void Normalise(MarkupGrammar grammar, Body body)
    {
        // Alone means only blanks and no embedded object before the tag on its line; Ends means
        // the same after it. An object at the tag's very edge counts as beside it.
        var found = new List<(Paragraph Paragraph, Match Match, MarkupToken Token, bool Alone, bool Ends)>();
        foreach (var paragraph in body.Descendants<Paragraph>().ToList())
        {
            var text = ParagraphRuns.TextOf(paragraph);
            var onRuns = ParagraphRuns.Objects(paragraph);
            foreach (Match match in grammar.Tags.Matches(text))
            {
                var token = grammar.Read(match);
                if (token.Structural)
                {
                    found.Add((paragraph, match, token,
                        text[..match.Index].Trim().Length == 0 && !onRuns.Any(at => at <= match.Index),
                        text[(match.Index + match.Length)..].Trim().Length == 0 && !onRuns.Any(at => at >= match.Index + match.Length)));
                }
            }
        }

        // Tags are grouped as the markup nests them. An opener starts a group, ElseIf and Else
        // join the innermost group, and any other structural tag closes it. A close with nothing
        // open, and an opener never closed, move nothing.
        var stack = new Stack<List<int>>();
        var tops = new List<int>();
        for (var index = 0; index < found.Count; index++)
        {
            var token = found[index].Token;
            if (token.Opens)
            {
                stack.Push([index]);
            }
            else if (stack.Count > 0 && (token.Kind is MarkupKind.ElseIf or MarkupKind.Else))
            {
                stack.Peek().Add(index);
            }
            else if (stack.Count > 0)
            {
                var group = stack.Pop();
                group.Add(index);
                var first = found[group[0]];
                // A group moves only when its opener starts its line, its closer ends its line,
                // and each member starts or ends its line. No later member may share the opener's
                // line, unless the group is just an opener and a closer. So "IF x … END" written
                // on one line becomes three lines, while IF, ELSE and END on one line stay put for
                // Choices to read as a wording.
                if (first.Alone && found[index].Ends && group.All(at => found[at].Alone || found[at].Ends)
                    && group.Skip(1).All(at => !ReferenceEquals(found[at].Paragraph, first.Paragraph) || group.Count == 2))
                {
                    tops.AddRange(group);
                }
            }
        }

        // Tags are handled from the last back, so cutting one never shifts the offsets of earlier
        // tags in the same paragraph.
        foreach (var at in tops.OrderByDescending(at => at))
        {
            var (paragraph, match, _, alone, ends) = found[at];
            if (alone && ends)
            {
                continue;
            }

            // When the runs cannot be cut at the tag's bounds, the tag stays where it is.
            var cut = ParagraphRuns.Cut(paragraph, match.Index, match.Index + match.Length);
            if (cut is not { Count: > 0 })
            {
                continue;
            }

            var tagLine = new Paragraph();
            // The new line copies the old line's paragraph properties, so its style and numbering
            // carry over.
            if (paragraph.ParagraphProperties?.CloneNode(deep: true) is ParagraphProperties properties)
            {
                tagLine.Append(properties);
            }

            foreach (var run in cut)
            {
                run.Remove();
                tagLine.Append(run);
            }

            // A tag that starts its line goes above what is left; any other tag goes below it.
            if (alone)
            {
                paragraph.InsertBeforeSelf(tagLine);
            }
            else
            {
                paragraph.InsertAfterSelf(tagLine);
            }
        }
    }

    /// <summary>
    /// What this file says as it is being read: the places the drafter is asked for and the rules between them.
    /// </summary>
    private sealed partial class Work
    {
        /// <summary>
        /// Format words that mean a number printed in words.
        /// </summary>
        private static readonly Regex InWords = new("(?i:\\b(?:nine|dollars?|cents?)\\b)", RegexOptions.CultureInvariant);

        /// <summary>
        /// Checked only when PrintingOf gave no prefix, so "LIKE THIS" and "Like this" still print
        /// as asked.
        /// </summary>
        private static readonly Regex DroppedFormat = new("^(?:LIKE THIS|like this|Like This|Like this)$|^(?i:toupper|tolower|totitle|tosentence)$|(?i:\\b(?:nine|ninth|dollars?|cents?)\\b)", RegexOptions.CultureInvariant);

        /// <summary>
        /// Slash-joined words such as "he/she": two or more words of letters.
        /// </summary>
        private static readonly Regex ChoiceWords = new("^(?i:[a-z]+(?:/[a-z]+)+)$", RegexOptions.CultureInvariant);

        private readonly MarkupGrammar _grammar;
        private readonly IReadOnlyDictionary<string, MarkupVariable> _declared;

        /// <summary>The variables the file uses, by name.</summary>
        private readonly Dictionary<string, Use> _uses = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>The regions made from conditions, in the order they were read.</summary>
        private readonly List<PendingRegion> _regions = [];

        /// <summary>The repeats, by the list identifier that prints them.</summary>
        private readonly Dictionary<string, (string Dialog, string Alias)> _lists = new(StringComparer.Ordinal);

        /// <summary>The region identifiers already given out.</summary>
        private readonly HashSet<string> _regionIds = new(StringComparer.Ordinal);

        /// <summary>What the file was found to say.</summary>
        private readonly ImportGists _found = new();

        /// <summary>The lines whose rules were reported and left as they were.</summary>
        private readonly HashSet<OpenXmlElement> _reported = [];

        /// <summary>How many places were turned into places to fill in.</summary>
        private int _places;

        /// <summary>How many comments were taken out.</summary>
        private int _comments;

        /// <summary>How many repeats were turned into repeats.</summary>
        private int _repeats;

        /// <summary>The places printed by fields that sit inside a repeat, with the identifier each was given there.</summary>
        private readonly List<(string List, string OldId, string NewId)> _adopted = [];

        /// <summary>The wordings whose rules could not be carried into the form.</summary>
        private readonly List<string> _uncarried = [];

        /// <summary>The alternative wordings kept until the form is built.</summary>
        private readonly List<PendingChoice> _choices = [];

        /// <summary>The identifiers the places without names were given, one for each name.</summary>
        private readonly Dictionary<string, string> _unnamed = new(StringComparer.Ordinal);

        /// <summary>The names that were not declared, whose kind was guessed from their use.</summary>
        private readonly List<string> _guessed = [];

        /// <summary>Begins work on the grammar's file; <paramref name="declared"/> are the variables it declares.</summary>
        public Work(MarkupGrammar grammar, IReadOnlyDictionary<string, MarkupVariable> declared)
        {
            this._grammar = grammar;
            this._declared = declared;
        }

        private Use UseOf(string name) => this._uses.TryGetValue(name, out var use) ? use : this._uses[name] = new Use { Name = name };

        // ---------------------------------------------------------------------
        // Structure
        // ---------------------------------------------------------------------

        /// <summary>
        /// Groups the rules that stand on lines of their own into repeats and regions; unmatched ones are reported.
        /// </summary>
        public void Structure(Body body)
        {
            // The paragraphs are listed up front because Make removes and moves paragraphs while
            // the loop runs.
            var paragraphs = body.Descendants<Paragraph>().ToList();
            var open = new Stack<Frame>();
            foreach (var paragraph in paragraphs)
            {
                var token = this.Alone(paragraph);
                if (token is null)
                {
                    continue;
                }

                // A rule that is all its table row holds stands for the whole row.
                var unit = RowHolding(paragraph, token) ?? (OpenXmlElement)paragraph;
                var marker = new Marker(token, unit);
                if (token.Opens)
                {
                    // A stack enumerates from its top, so this is the name of the innermost repeat
                    // around the new rule, or null outside any.
                    open.Push(new Frame(marker, open.FirstOrDefault(frame => frame.Open.Token is { Kind: MarkupKind.Repeat })?.Open.Token.Name));
                }
                else if (open.Count == 0 || token.Kind is MarkupKind.ElseIf or MarkupKind.Else && open.Peek().Open.Token.Kind != MarkupKind.If)
                {
                    Reported(MarkupGists.Unmatched, token, marker);
                }
                else if (token.Kind is MarkupKind.ElseIf or MarkupKind.Else)
                {
                    open.Peek().Markers.Add(marker);
                }
                else
                {
                    // A close of the wrong kind still pops the frame. The open rule, its branches
                    // and the close are reported together, and outer frames carry on.
                    var frame = open.Pop();
                    if (token.Closes is { } kind && kind != frame.Open.Token.Kind)
                    {
                        Reported(MarkupGists.Unmatched, frame.Open.Token, [.. frame.Markers, marker]);
                    }
                    else
                    {
                        frame.Markers.Add(marker);
                        this.Make(frame);
                    }
                }
            }

            // A rule the file never closed is reported.
            foreach (var frame in open)
            {
                this.Reported(MarkupGists.Unmatched, frame.Open.Token, [.. frame.Markers]);
            }
        }

        /// <summary>Reports a rule left alone, remembering the lines its markers stand on.</summary>
        private void Reported(ImportGist gist, MarkupToken token, params IEnumerable<Marker> markers)
        {
            // The lines are remembered so that Inline does not report the same rule again as one
            // inside a sentence.
            this._found.Add(gist, token.Text);
            foreach (var marker in markers)
            {
                this._reported.Add(marker.Unit);
            }
        }

        /// <summary>The structural rule this line holds, when that is all it holds.</summary>
        private MarkupToken? Alone(Paragraph paragraph)
        {
            var text = ParagraphRuns.TextOf(paragraph);
            var matches = this._grammar.Tags.Matches(text);
            // A line qualifies only with exactly one tag, nothing else but blanks, and no embedded
            // object; any other line is left for Inline.
            if (matches.Count != 1 || text.Trim() != matches[0].Value.Trim() || ParagraphRuns.Objects(paragraph).Count > 0)
            {
                return null;
            }

            var token = this._grammar.Read(matches[0]);
            return token.Structural ? token : null;
        }

        /// <summary>The table row the rule stands in, when the row holds nothing but the rule.</summary>
        private static TableRow? RowHolding(Paragraph paragraph, MarkupToken token)
        {
            // The innermost cell decides, so a rule in a nested table stands for the nested row.
            if (paragraph.Ancestors<TableCell>().FirstOrDefault()?.Parent is not TableRow row)
            {
                return null;
            }

            // The text of all cells is joined, so blank cells beside the rule do not count against
            // it.
            var rest = string.Concat(row.Descendants<Paragraph>().Select(ParagraphRuns.TextOf)).Trim();
            return rest == token.Text.Trim() ? row : null;
        }

        /// <summary>Turns one closed rule into what it stands for: a repeat of the lines it holds, or a region for each of its branches.</summary>
        private void Make(Frame frame)
        {
            var open = frame.Open.Token;
            var parent = frame.Open.Unit.Parent;

            // A repeat whose markers stand inside the one row they repeat.
            if (RowSpanned(frame) is { } row)
            {
                // Only a two-marker repeat outside any other repeat can repeat a row from inside
                // it; anything else here is reported.
                if (open.Kind != MarkupKind.Repeat || frame.Markers.Count != 2 || frame.InList is not null)
                {
                    this.Reported(open.Kind == MarkupKind.Repeat ? MarkupGists.Nested : MarkupGists.RowRuled, open, frame.Markers);
                    return;
                }

                // A cell left with no paragraph once its marker goes gets an empty one, since a
                // Word table cell must hold at least one paragraph.
                foreach (var marker in frame.Markers)
                {
                    var on = marker.Unit.Parent;
                    marker.Unit.Remove();
                    if (on is TableCell && !on.Elements<Paragraph>().Any())
                    {
                        on.Append(new Paragraph());
                    }
                }

                // Only the first cell is wrapped. RepeatOf finds the tag through the row, so the
                // other cells count as repeated too.
                Wrap(FirstCell(row), "repeat:" + this.ListOf(open), this._grammar.LabelOf(open.Name));
                this._repeats++;
                return;
            }

            // The markers of one rule must be siblings of the same kind.
            if (frame.Markers.Any(marker => !ReferenceEquals(marker.Unit.Parent, parent) || marker.Unit.GetType() != frame.Open.Unit.GetType()))
            {
                this.Reported(frame.Markers.Any(marker => marker.Unit.Ancestors<TableRow>().Any() || marker.Unit is TableRow) && open.Kind == MarkupKind.Repeat
                    ? MarkupGists.RowNotRepeated
                    : MarkupGists.Apart, open, frame.Markers);
                return;
            }

            // The lines between each marker and the next.
            var between = new List<List<OpenXmlElement>>();
            for (var index = 0; index + 1 < frame.Markers.Count; index++)
            {
                between.Add(Between(frame.Markers[index].Unit, frame.Markers[index + 1].Unit));
            }

            // Markers that are whole rows mean the rule repeats or shows rows.
            var inRows = frame.Open.Unit is TableRow;

            // A rule that never holds, with nothing but an else after it, is a comment: its first branch is taken out.
            if (open.Never && frame.Markers.Skip(1).SkipLast(1).All(marker => marker.Token.Kind == MarkupKind.Else))
            {
                foreach (var line in between[0])
                {
                    line.Remove();
                }

                this._comments++;
                foreach (var marker in frame.Markers)
                {
                    marker.Unit.Remove();
                }

                return;
            }

            if (open.Kind == MarkupKind.Repeat)
            {
                var list = this.ListOf(open);
                if (frame.InList is not null)
                {
                    this.Reported(MarkupGists.Nested, open, frame.Markers);
                    return;
                }

                // A row repeat must hold exactly one row between its markers.
                if (inRows && between[0] is not [TableRow])
                {
                    this.Reported(MarkupGists.RowNotRepeated, open, frame.Markers);
                    return;
                }

                // An empty repeat wraps nothing and is not counted.
                if (between[0].Count == 0)
                {
                    return;
                }

                Wrap(inRows ? FirstCell((TableRow)between[0][0]) : between[0], "repeat:" + list, this._grammar.LabelOf(open.Name));
                this._repeats++;
            }
            else
            {
                if (inRows)
                {
                    this.Reported(MarkupGists.RowRuled, open, frame.Markers);
                    return;
                }

                // Each branch is shown when its own rule holds and no earlier one did.
                var before = new List<MarkupCondition>();
                for (var index = 0; index < between.Count; index++)
                {
                    var marker = frame.Markers[index].Token;
                    var rule = marker.Kind == MarkupKind.Else ? null : marker.Condition;
                    var condition = before.Count == 0 ? rule
                        : rule is null ? Negated(before)
                        : new MarkupCondition.All([Negated(before), rule]);
                    // The rule is added even when its branch is empty, so later branches still
                    // exclude it.
                    if (rule is not null)
                    {
                        before.Add(rule);
                    }

                    // An empty branch gets no region.
                    if (between[index].Count == 0)
                    {
                        continue;
                    }

                    // The description also gives the region its identifier.
                    var said = condition is null ? "a rule" : Describe(condition);
                    var id = this.RegionId(said);
                    this._regions.Add(new PendingRegion(id, condition, said, frame.InList));
                    Wrap(between[index], "region:" + id, BookmarkImporter.LabelFrom(id));
                    foreach (var variable in condition?.Variables() ?? [])
                    {
                        this.Used(variable, frame.InList);
                    }
                }
            }

            // The rule lines themselves are taken out.
            foreach (var marker in frame.Markers)
            {
                marker.Unit.Remove();
            }
        }

        /// <summary>The one table row a rule's markers stand inside, when the row holds more than those markers.</summary>
        private static TableRow? RowSpanned(Frame frame)
        {
            // A rule whose markers are all whole rows takes the usual path.
            if (frame.Markers.Count < 2 || frame.Markers.All(marker => marker.Unit is TableRow))
            {
                return null;
            }

            var first = frame.Markers[0];
            var last = frame.Markers[^1];
            if (RowOf(first) is not { } rowFirst || RowOf(last) is not { } rowLast || rowLast.Parent != rowFirst.Parent)
            {
                return null;
            }

            // A whole-row marker points to the row after it, or for the last marker the row before
            // it. A paragraph marker counts only as the first or last paragraph of its row. The
            // rule spans one row when both ends point to the same row and that row holds more
            // paragraphs than the markers inside it.
            var firstRow = first.Unit is TableRow ? rowFirst.NextSibling<TableRow>() : rowFirst.Descendants<Paragraph>().FirstOrDefault() == first.Unit ? rowFirst : null;
            var lastRow = last.Unit is TableRow ? rowLast.PreviousSibling<TableRow>() : rowLast.Descendants<Paragraph>().LastOrDefault() == last.Unit ? rowLast : null;
            return firstRow is not null && firstRow == lastRow && firstRow.Descendants<Paragraph>().Count() > frame.Markers.Count(marker => marker.Unit is Paragraph && RowOf(marker) == firstRow)
                ? firstRow
                : null;
        }

        /// <summary>The table row a marker is, or stands in.</summary>
        private static TableRow? RowOf(Marker marker) => marker.Unit as TableRow ?? marker.Unit.Ancestors<TableRow>().FirstOrDefault();

        /// <summary>The negation of what the earlier branches of one rule say.</summary>
        private static MarkupCondition Negated(List<MarkupCondition> before) => new MarkupCondition.Not(before.Count == 1 ? before[0] : new MarkupCondition.Any([.. before]));

        /// <summary>Registers the list a repeat shows for every item, returning its identifier.</summary>
        private string ListOf(MarkupToken repeat)
        {
            // A label that yields no id falls back to "items". TryAdd keeps the first repeat's
            // name and alias for an id, so later repeats with the same label share that entry.
            var id = TemplateAuthoring.FieldFrom(this._grammar.LabelOf(repeat.Name)) ?? "items";
            _ = this._lists.TryAdd(id, (repeat.Name, repeat.Alias));
            return id;
        }

        /// <summary>The lines strictly between <paramref name="first"/> and <paramref name="last"/>, whether they are paragraphs, tables, rows or content controls.</summary>
        private static List<OpenXmlElement> Between(OpenXmlElement first, OpenXmlElement last)
        {
            var lines = new List<OpenXmlElement>();
            for (var step = first.NextSibling(); step is not null && step != last; step = step.NextSibling())
            {
                // Only block-level kinds are collected; anything else between the markers is not
                // moved into the wrap.
                if (step is Paragraph or Table or TableRow or SdtBlock or SdtRow)
                {
                    lines.Add(step);
                }
            }

            return lines;
        }

        /// <summary>The blocks held by the first cell of a table row.</summary>
        private static List<OpenXmlElement> FirstCell(TableRow row) => row
            .Elements<TableCell>().First()
            .ChildElements.Where(element => element is Paragraph or Table or SdtBlock).ToList();

        /// <summary>
        /// Wraps <paramref name="blocks"/>, in order, in a content control whose tag is <paramref name="tag"/>.
        /// </summary>
        private static void Wrap(List<OpenXmlElement> blocks, string tag, string label)
        {
            // blocks must not be empty. The control takes the place of the first block, and the
            // blocks keep their order inside it.
            var content = new SdtContentBlock();
            blocks[0].InsertBeforeSelf(new SdtBlock(
                new SdtProperties([new SdtAlias { Val = label }, new Tag { Val = tag }]),
                content));
            foreach (var block in blocks)
            {
                block.Remove();
                content.Append(block);
            }
        }

        /// <summary>The identifier a region is given, with a number at the end when it is already taken.</summary>
        private string RegionId(string said)
        {
            var id = PreparedRegions.IdFrom(said);
            var candidate = id;
            // Example: if IdFrom gives "r" three times, the regions get "r", "r-2" and "r-3".
            for (var more = 2; !this._regionIds.Add(candidate); more++)
            {
                candidate = $"{id}-{more}";
            }

            return candidate;
        }

        // ---------------------------------------------------------------------
        // Inline text
        // ---------------------------------------------------------------------

        /// <summary>The identifier of the repeat a line sits in, or <c>null</c> when nothing repeats it.</summary>
        private static string? RepeatOf(OpenXmlElement element)
        {
            foreach (var sdt in element.Ancestors<SdtBlock>())
            {
                if (ListTag(sdt) is { } list)
                {
                    return list;
                }
            }

            // A row repeat wraps only its first cell, so a line in another cell finds the tag
            // through the row.
            return element.Ancestors<TableRow>().FirstOrDefault()
                ?.Descendants<SdtBlock>().Select(ListTag).FirstOrDefault(list => list is not null);
        }

        /// <summary>
        /// Example: "repeat:parties" gives "parties".
        /// </summary>
        private static string? ListTag(SdtBlock sdt) => sdt.SdtProperties?.GetFirstChild<Tag>()?.Val?.Value is { } tag && tag.StartsWith("repeat:", StringComparison.Ordinal) ? tag[("repeat".Length + 1)..] : null;

        /// <summary>Records that a variable is used, inside the given repeat or outside any.</summary>
        private void Used(string variable, string? list)
        {
            var use = this.UseOf(variable);
            if (list is null)
            {
                // Once a variable is used outside a repeat it stays so; List keeps the first
                // repeat the variable was met in.
                use.OutsideRepeats = true;
            }
            else
            {
                use.List ??= list;
            }
        }

        /// <summary>
        /// Replaces the fields, list sentences and alternative wordings in each paragraph with content controls, and reports the markup it leaves.
        /// </summary>
        public void Inline(List<OpenXmlElement> stories, ref int nextId)
        {
            var paragraphs = stories.SelectMany(story => story.Descendants<Paragraph>()).ToList();
            foreach (var paragraph in paragraphs)
            {
                var list = RepeatOf(paragraph);
                var text = ParagraphRuns.TextOf(paragraph);

                // Uses are recorded before anything is replaced.
                var sentences = this.Sentences(text);
                foreach (var token in this._grammar.Tags.Matches(text).Select(this.Read).Where(token => token.Kind is MarkupKind.Choices && token.Name is not null))
                {
                    var use = this.UseOf(token.Name!);
                    use.Compared.UnionWith(token.Options ?? []);
                    use.Chosen = true;
                }

                foreach (var match in this._grammar.Tags.Matches(text).Where(match => this.Read(match) is { Kind: MarkupKind.Field } token && !ItemNumbered(token)))
                {
                    var token = this._grammar.Read(match);
                    var print = this.UseOf(token.Name!);
                    print.Printed = true;
                    print.Format ??= token.Format;
                    print.Compared.UnionWith(token.Options ?? []);
                    // A field inside a list sentence belongs to that sentence's repeat, which
                    // ListOf registers now; any other field belongs to the repeat around the line.
                    this.Used(
                        token.Name!,
                        sentences.FirstOrDefault(sentence => match.Index > sentence.Start && match.Index < sentence.End) is { Repeat: { } repeat } ? this.ListOf(repeat) : list);
                }
            }

            foreach (var paragraph in paragraphs)
            {
                var list = RepeatOf(paragraph);

                // Listed runs first, then Choices, and the tags are matched again on what they
                // leave, so the fields they took are not placed twice.
                this.Listed(paragraph, ref nextId);

                this.Choices(paragraph, list, ref nextId);

                var matches = this._grammar.Tags.Matches(ParagraphRuns.TextOf(paragraph));
                var reported = false;
                // Tags are handled from the end back, so each cut leaves earlier offsets valid.
                foreach (var match in matches.Reverse())
                {
                    var token = this.Read(match);
                    switch (token.Kind)
                    {
                        case MarkupKind.Field when ItemNumbered(token) && list is null:
                            // An item number outside any repeat has nothing to count.
                            this._found.Add(MarkupGists.WorkedOut, token.Text);
                            break;
                        case MarkupKind.Field:
                        {
                            var cut = ParagraphRuns.Cut(paragraph, match.Index, match.Index + match.Length);
                            if (cut is not { Count: > 0 } || !ParagraphRuns.OnlyText(cut))
                            {
                                // A place that cannot be cut out cleanly is printed as it is.
                                this._found.Add(MarkupGists.CutPlace, token.Text);
                                break;
                            }

                            // Example: a field with format "LIKE THIS" gets the tag "upper:"
                            // followed by its id, and an item number in list "parties" gets
                            // "number:parties".
                            var (id, label) = ItemNumbered(token) ? ("number:" + list, "Number") : this.PlaceOf(token.Name!, list);
                            var printed = ItemNumbered(token) ? null : PrintingOf(token.Format);
                            id = printed + id;
                            // The first run's formatting is kept for the place.
                            var template = (Run)cut[0].CloneNode(true);
                            template.RemoveAllChildren<Text>();
                            // The place shows its label in square brackets until it is filled in.
                            template.Append(new Text('[' + label + ']') { Space = SpaceProcessingModeValues.Preserve });
                            var place = cut[0];
                            place.InsertBeforeSelf(new SdtRun(
                                new SdtProperties([
                                    new SdtAlias { Val = label },
                                    new Tag { Val = id },
                                    new SdtId { Val = nextId++ },
                                    new SdtContentText(),
                                ]),
                                new SdtContentRun(template)));
                            foreach (var run in cut)
                            {
                                run.Remove();
                            }

                            this._places++;
                            // The format is reported only when no prefix carries it.
                            if (printed is null && token.Format is { } dropped && DroppedFormat.IsMatch(dropped.Trim()))
                            {
                                this._found.Add(MarkupGists.FormatDropped, token.Text);
                            }
                            else if (token.Format is { } format && ChoiceWords.IsMatch(format.Trim()))
                            {
                                this._found.Add(MarkupGists.ChoiceWordDropped, token.Text);
                            }

                            break;
                        }

                        // At most one such note is made per line, and none on a line whose rule
                        // Structure already reported.
                        case MarkupKind.If or MarkupKind.Repeat when !reported && !this.Reported(paragraph):
                            this._found.Add(MarkupGists.InSentence, token.Text);
                            reported = true;
                            break;
                        case MarkupKind.If or MarkupKind.ElseIf or MarkupKind.Else or MarkupKind.End:
                            break;
                        case MarkupKind.Clause:
                            this._found.Add(MarkupGists.Inserted, token.Name ?? token.Text);
                            break;
                        case MarkupKind.Comment when ParagraphRuns.Cut(paragraph, match.Index, match.Index + match.Length) is { } cut:
                            // The file's own note to whoever reads it, not wording to print.
                            foreach (var run in cut)
                            {
                                run.Remove();
                            }

                            this._comments++;
                            break;
                        // Its choices were recorded in the first pass; the tag itself prints
                        // nothing.
                        case MarkupKind.Choices when ParagraphRuns.Cut(paragraph, match.Index, match.Index + match.Length) is { } cut:
                            foreach (var run in cut)
                            {
                                run.Remove();
                            }

                            break;
                        case MarkupKind.Other:
                            this._found.Add(token.Gist ?? MarkupGists.Instruction, token.Text);
                            break;
                    }
                }
            }
        }

        /// <summary>Reads a tag, treating a field whose variable is a computation without a rule as an instruction.</summary>
        private MarkupToken Read(Match match)
        {
            var token = this._grammar.Read(match);
            // A declared computation with no rule cannot be worked out here, so it is reported
            // rather than asked.
            return token.Kind == MarkupKind.Field && this.Known(token.Name!) is { Type: "computation", Compute: null }
                ? new MarkupToken(MarkupKind.Other, token.Text) { Gist = MarkupGists.WorkedOut }
                : token;
        }

        /// <summary>The variable as the file declares it, or else as the grammar knows it.</summary>
        private MarkupVariable? Known(string variable) => this._declared.GetValueOrDefault(variable) ?? this._grammar.Named(variable);

        /// <summary>Whether a field prints the number of the item it is repeated for.</summary>
        private bool ItemNumbered(MarkupToken token) => token.Kind == MarkupKind.Field && this.Known(token.Name!)?.Type == "itemNumber";

        /// <summary>The tag prefix that says how a place prints its value, from the field's format switch.</summary>
        private static string? PrintingOf(string? format) => format?.Trim() switch
        {
            null => null,
            "LIKE THIS" => "upper:",
            "Like this" => "sentence:",
            { } words when words.Equals("toupper", StringComparison.OrdinalIgnoreCase) => "upper:",
            { } words when words.Equals("tosentence", StringComparison.OrdinalIgnoreCase) => "sentence:",
            { } words when InWords.IsMatch(words) => "words:",
            _ => null,
        };

        /// <summary>
        /// Renames the places printed by fields that stand inside a repeat, so that they do not collide with the same places outside it.
        /// </summary>
        public void Adopt(List<OpenXmlElement> stories, IReadOnlyCollection<string> printed)
        {
            // Only places whose tag is one the field importer gave are considered.
            var places = stories
                .SelectMany(story => story.Descendants<SdtRun>())
                .Select(sdt => (Sdt: sdt, Tag: sdt.SdtProperties?.GetFirstChild<Tag>()))
                .Where(place => place.Tag?.Val?.Value is { } tag && printed.Contains(tag))
                .Select(place => (place.Sdt, place.Tag, List: RepeatOf(place.Sdt)))
                .ToList();
            var outside = places
                .Where(place => place.List is null)
                .Select(place => place.Tag!.Val!.Value!)
                .ToHashSet(StringComparer.Ordinal);
            foreach (var (_, tag, list) in places.Where(place => place.List is not null))
            {
                var oldId = tag!.Val!.Value!;
                // Example: in list "parties", a place "name" that is also used outside becomes
                // "partiesName", while one used only inside keeps its id. A place whose id is the
                // list's own id is renamed too.
                var newId = !outside.Contains(oldId) && oldId != list
                    ? oldId
                    : list + char.ToUpperInvariant(oldId[0]) + oldId[1..];
                tag.Val = newId;
                // Every place inside a list is recorded, renamed or not, so that Form can move it
                // into the list.
                this._adopted.Add((list!, oldId, newId));
            }
        }

        /// <summary>
        /// The sentences that list a repeat's items inline: a repeat holding one field and, at most, the separator between items.
        /// </summary>
        private List<(int Start, int End, MarkupToken Repeat, string Between, string Last, string Trailing)> Sentences(string text)
        {
            var tokens = this._grammar.Tags.Matches(text).Select(match => (Match: match, Token: this._grammar.Read(match))).ToList();
            var sentences = new List<(int Start, int End, MarkupToken Repeat, string Between, string Last, string Trailing)>();
            for (var index = 0; index + 2 < tokens.Count; index++)
            {
                // The run must be three tags in a row: REPEAT, a field, and an END that is generic
                // or closes a REPEAT. Any tag between them breaks it, and so does text other than
                // blanks between REPEAT and the field.
                if (tokens[index].Token.Kind != MarkupKind.Repeat || tokens[index + 1].Token.Kind != MarkupKind.Field
                    || tokens[index + 2].Token is not { Kind: MarkupKind.End } end || end.Closes is { } closes && closes != MarkupKind.Repeat)
                {
                    continue;
                }

                var afterOpen = tokens[index].Match.Index + tokens[index].Match.Length;
                var before = text[afterOpen..tokens[index + 1].Match.Index];
                var afterField = tokens[index + 1].Match.Index + tokens[index + 1].Match.Length;
                var inside = text[afterField..tokens[index + 2].Match.Index];
                if (before.Trim().Length > 0)
                {
                    continue;
                }

                var example = tokens[index].Token.Format is { } format ? ListExample().Match(format.Trim()) : Match.Empty;
                // Text between the field and END that is only a separator is used both between
                // items and before the last one; any other text there means this is not a list
                // sentence. With nothing there, a format example such as "a, b and c" gives ", "
                // and " and ". With no example, ", " and " and " are used. A separator together
                // with an example is not read.
                var (between, last) = inside.Trim().Length > 0
                    ? Separator().IsMatch(inside) && !example.Success ? (inside, inside) : ((string?)null, (string?)null)
                    : example.Success ? (example.Groups["between"].Value, example.Groups["last"].Value) : (", ", " and ");
                if (between is null)
                {
                    continue;
                }

                sentences.Add((
                    tokens[index].Match.Index,
                    tokens[index + 2].Match.Index + tokens[index + 2].Match.Length,
                    tokens[index].Token,
                    between,
                    last!,
                    inside.Trim().Length > 0 ? inside[inside.TrimEnd().Length..] : string.Empty));
            }

            return sentences;
        }

        /// <summary>
        /// Example: "a; b or c" gives between "; " and last " or ". The between part may not
        /// contain a, b or c.
        /// </summary>
        [GeneratedRegex("^a(?<between>[^abc]{1,10}?)b(?<last>.{1,12}?)c$")]
        private static partial Regex ListExample();

        /// <summary>
        /// One of , ; / &amp; with optional spaces around it.
        /// </summary>
        [GeneratedRegex("^ *[,;/&] *$")]
        private static partial Regex Separator();

        /// <summary>Replaces each sentence listing a repeat's items with one place that prints the whole list.</summary>
        private void Listed(Paragraph paragraph, ref int nextId)
        {
            // Sentences are handled last first, so each cut leaves earlier offsets valid.
            foreach (var (start, end, repeat, between, last, trailing) in Enumerable.Reverse(this.Sentences(ParagraphRuns.TextOf(paragraph))))
            {
                var cut = ParagraphRuns.Cut(paragraph, start, end);
                if (cut is not { Count: > 0 } || !ParagraphRuns.OnlyText(cut))
                {
                    continue;
                }

                // The trailing run is cloned from the last cut run so it keeps its formatting, and
                // it is added before the cut runs are removed.
                if (trailing.Length > 0)
                {
                    var tail = (Run)cut[^1].CloneNode(true);
                    tail.RemoveAllChildren<Text>();
                    tail.Append(new Text(trailing) { Space = SpaceProcessingModeValues.Preserve });
                    cut[^1].InsertAfterSelf(tail);
                }

                var list = this.ListOf(repeat);
                var label = this._grammar.LabelOf(repeat.Name);
                var template = (Run)cut[0].CloneNode(true);
                template.RemoveAllChildren<Text>();
                template.Append(new Text('[' + label + ']') { Space = SpaceProcessingModeValues.Preserve });
                cut[0].InsertBeforeSelf(new SdtRun(
                    new SdtProperties([
                        new SdtAlias { Val = label },
                        new Tag { Val = between == ", " && last == " and " ? list : TemplateAuthoring.JoinTag(list, between, last) },
                        new SdtId { Val = nextId++ },
                        new SdtContentText(),
                    ]),
                    new SdtContentRun(template)));
                foreach (var run in cut)
                {
                    run.Remove();
                }

                this._places++;
            }
        }

        /// <summary>Replaces each rule that chooses between wordings within one line with one place whose value is worked out from the rule.</summary>
        private void Choices(Paragraph paragraph, string? list, ref int nextId)
        {
            var text = ParagraphRuns.TextOf(paragraph);
            var tokens = this._grammar.Tags.Matches(text).Select(match => (Match: match, Token: this._grammar.Read(match))).ToList();
            var spans = new List<(int First, int Last)>();
            // Only flat rules count: an IF followed directly by ElseIf or Else tags and an END
            // that is generic or closes an IF. A nested tag breaks the run, and the scan resumes
            // after the END.
            for (var first = 0; first < tokens.Count; first++)
            {
                if (tokens[first].Token.Kind != MarkupKind.If)
                {
                    continue;
                }

                var last = first + 1;
                while (last < tokens.Count && tokens[last].Token.Kind is MarkupKind.ElseIf or MarkupKind.Else)
                {
                    last++;
                }

                if (last < tokens.Count && tokens[last].Token.Kind == MarkupKind.End && tokens[last].Token.Closes is null or MarkupKind.If)
                {
                    spans.Add((first, last));
                    first = last;
                }
            }

            foreach (var (first, last) in Enumerable.Reverse(spans))
            {
                var branches = new List<(MarkupCondition? When, string Text)>();
                for (var at = first; at < last; at++)
                {
                    var start = tokens[at].Match.Index + tokens[at].Match.Length;
                    branches.Add((tokens[at].Token.Kind != MarkupKind.Else ? tokens[at].Token.Condition : null, text[start..tokens[at + 1].Match.Index]));
                }

                var variables = branches.SelectMany(branch => branch.When?.Variables() ?? []).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                // A branch with an unreadable rule or blank wording, or rules that read no
                // variable, leave the markup for Inline to report.
                if (branches.Any(branch => branch.When is { Readable: false } || branch.Text.Trim().Length == 0) || variables.Count == 0)
                {
                    continue;
                }

                // The wording becomes a top-level computed field. Inside a repeat, every variable
                // it reads must therefore be asked outside any list and must not be an item of
                // this one.
                if (list is not null && variables.Any(variable => this.ItemOf(variable, list) is not null || !this._uses.TryGetValue(variable, out var use) || !use.OutsideRepeats))
                {
                    continue;
                }

                var cut = ParagraphRuns.Cut(paragraph, tokens[first].Match.Index, tokens[last].Match.Index + tokens[last].Match.Length);
                if (cut is not { Count: > 0 } || !ParagraphRuns.OnlyText(cut))
                {
                    continue;
                }

                var label = variables.Count != 1 ? "Wording" : this._grammar.LabelOf(variables[0]) + " wording";
                var id = TemplateAuthoring.FieldFrom(label)!;
                // Example: a second wording with the same label gets "<label> 2". Ids are also
                // checked against variable names, ignoring case.
                for (var more = 2; this._choices.Any(choice => choice.Id == id) || this._uses.ContainsKey(id); more++)
                {
                    id = TemplateAuthoring.FieldFrom($"{label} {more}")!;
                }

                foreach (var variable in variables)
                {
                    this.Used(variable, list);
                }

                this._choices.Add(new PendingChoice(id, label, branches));
                var template = (Run)cut[0].CloneNode(true);
                template.RemoveAllChildren<Text>();
                template.Append(new Text('[' + label + ']') { Space = SpaceProcessingModeValues.Preserve });
                cut[0].InsertBeforeSelf(new SdtRun(
                    new SdtProperties([
                        new SdtAlias { Val = label },
                        new Tag { Val = id },
                        new SdtId { Val = nextId++ },
                        new SdtContentText(),
                    ]),
                    new SdtContentRun(template)));
                foreach (var run in cut)
                {
                    run.Remove();
                }

                // Spans are handled last first, so earlier spans sit before the cut and their
                // offsets still hold in the new text.
                text = ParagraphRuns.TextOf(paragraph);
            }
        }

        /// <summary>The identifier and label of a place - inside a repeat, named after the item it prints.</summary>
        private (string Id, string Label) PlaceOf(string variable, string? list)
        {
            var item = this.ItemOf(variable, list);
            var label = this._grammar.LabelOf(item ?? variable);

            // A place inside a repeat with no label of its own is named after one of the list's items.
            if (label.Length == 0 && list is not null)
            {
                // Example: a list labelled "Parties" names such a place "Party".
                label = Singular(BookmarkImporter.LabelFrom(list));
            }

            return (this.IdOf(item ?? variable, label), label);
        }

        /// <summary>The name a variable has as an item of <paramref name="list"/>, or <c>null</c> when it is not one.</summary>
        private string? ItemOf(string variable, string? list)
        {
            if (list is null || !this._lists.TryGetValue(list, out var dialog))
            {
                return null;
            }

            // Example: alias "p" makes "p" the item itself and "p.name" the item "name"; anything
            // else is not an item.
            if (dialog.Alias is { } item)
            {
                return variable == item
                    ? item
                    : variable.StartsWith(item + ".", StringComparison.Ordinal) ? variable[(item.Length + 1)..] : null;
            }

            // A declared variable belongs to the list it is declared in; an undeclared one to the repeat it is used in, unless it is also used outside.
            return this._declared.TryGetValue(variable, out var declared) && declared.List is { } declaredList
                ? TemplateAuthoring.FieldFrom(this._grammar.LabelOf(declaredList)) == list ? variable : null
                : this._uses.TryGetValue(variable, out var use) && !use.OutsideRepeats
                    ? variable
                    : null;
        }

        /// <summary>The identifier a place is given: from its label, or a numbered blank when the label gives none.</summary>
        private string IdOf(string name, string label)
        {
            if (TemplateAuthoring.FieldFrom(label) is { } id)
            {
                return id;
            }

            // Each nameless variable gets one blank, numbered in the order first met ("Blank 1",
            // "Blank 2"), and the same name gets the same blank again.
            if (!this._unnamed.TryGetValue(name, out var blank))
            {
                this._unnamed[name] = blank = TemplateAuthoring.FieldFrom($"Blank {this._unnamed.Count + 1}")!;
            }

            return blank;
        }

        /// <summary>The identifier a variable is given, from its label.</summary>
        private string IdOf(string name) => this.IdOf(name, this._grammar.LabelOf(name));

        /// <summary>The identifiers the variables are given.</summary>
        private IReadOnlyList<string>? IdsOf(IReadOnlyList<string>? names) => names?.Select(name => this.IdOf(name)).ToList();

        /// <summary>The singular of a plural label.</summary>
        private static string Singular(string label) => label switch
        {
            _ when label.EndsWith("ies", StringComparison.OrdinalIgnoreCase) => label[..^3] + "y",
            _ when label.EndsWith('s') && !label.EndsWith("ss", StringComparison.OrdinalIgnoreCase) => label[..^1],
            _ => label,
        };

        // ---------------------------------------------------------------------
        // Forms
        // ---------------------------------------------------------------------

        /// <summary>
        /// Builds the form: a field for each variable used, a list for each repeat, a computed field for each alternative wording, and a condition for each region.
        /// </summary>
        public (List<TemplateField> Fields, Dictionary<string, TemplateRegion> Regions) Form(List<TemplateField> printedByFields)
        {
            // What the rules compare a variable against says what kind of answer it takes.
            foreach (var region in this._regions)
            {
                this.Compared(region.Rule);
            }

            foreach (var branch in this._choices.SelectMany(choice => choice.Branches))
            {
                this.Compared(branch.When);
            }

            var fields = new List<TemplateField>(printedByFields);
            var byList = new Dictionary<string, List<TemplateField>>(StringComparer.Ordinal);
            // ToList is needed because Used may add entries to _uses while this runs. The inputs
            // of every carried computation, except the list it counts, are marked as used outside
            // repeats so that the form asks for them.
            foreach (var variable in this._uses.Values.ToList().Where(this.Carried)
                .Select(use => this.Known(use.Name)!.Compute!)
                .SelectMany(compute => Calculations.Inputs(compute).Where(input => input != compute.Count)))
            {
                this.Used(variable, null);
            }

            foreach (var use in this._uses.Values)
            {
                var item = this.ItemOf(use.Name, use.List);
                var field = this.Field(item ?? use.Name, use);
                // Items go to their list and everything else to the top level; a field whose id is
                // already there is not added twice.
                if (item is not null)
                {
                    if (!byList.TryGetValue(use.List!, out var items))
                    {
                        byList[use.List!] = items = [];
                    }

                    if (items.All(known => known.Id != field.Id))
                    {
                        items.Add(field);
                    }
                }
                else if (fields.All(known => known.Id != field.Id))
                {
                    fields.Add(field);
                }
            }

            foreach (var pair in this._lists)
            {
                (var list, (var dialog, _)) = (pair.Key, pair.Value);
                var label = this._grammar.LabelOf(dialog);
                // An item whose id is the list's own id, or is already taken at the top level, is
                // prefixed with the list id.
                var items = byList.GetValueOrDefault(list, []).Select(field1 =>
                        field1.Id != list && !fields.Any(known => known.Id == field1.Id) ? field1 : Renamed(field1, list))
                    .ToList();

                // Places printed by fields inside the repeat become items of the list.
                foreach (var (oldId, newId) in this._adopted.Where(adopted => adopted.List == list).Select(adopted => (adopted.OldId, adopted.NewId)).Distinct())
                {
                    var printedField = printedByFields.FirstOrDefault(field1 => field1.Id == oldId);
                    if (printedField is not null && items.All(field1 => field1.Id != newId))
                    {
                        items.Add(newId == oldId ? printedField : Renamed(printedField, list));
                    }

                    // The field importer's field moves into the list unrenamed, so its top-level
                    // copy is removed.
                    if (newId == oldId)
                    {
                        fields.RemoveAll(field1 => field1.Id == oldId);
                    }
                }

                // The list field replaces any top-level field with the same id.
                fields.RemoveAll(field => field.Id == list);
                fields.Add(new TemplateField
                {
                    Id = list,
                    Label = label,
                    Type = "list",
                    Item = Singular(label),
                    Group = "parties",
                    Fields = items,
                });
            }

            // An alternative wording becomes a field computed from its rules; one whose rules cannot all be carried is asked for instead.
            foreach (var choice in this._choices)
            {
                var rules = choice.Branches.Select(branch => branch.When is { } condition ? this.Converted(condition, fields, null) : null).ToList();
                // If one branch rule does not convert, the whole wording becomes a question; its
                // hint lists the wordings, e.g. “he” or “she”.
                if (rules.Where((rule, i) => rule is null && choice.Branches[i].When is not null).Any())
                {
                    fields.Add(new TemplateField
                    {
                        Id = choice.Id,
                        Label = choice.Label,
                        Hint = string.Join(" or ", choice.Branches.Select(branch => $"“{branch.Text.Trim()}”")),
                        Group = "options",
                    });
                    this._uncarried.Add(choice.Label);
                    continue;
                }

                var table = new List<TemplateComputeRow>();
                table.AddRange(Enumerable.Range(0, rules.Count).Reverse()
                    .Select(i => new TemplateComputeRow { When = rules[i], Value = choice.Branches[i].Text }));
                // Every converted rule reads a field, and Choices kept only wordings that read
                // some variable, so dependsOn has a first entry.
                var dependsOn = table.SelectMany(row => row.When is { } condition ? Inputs(condition) : []).Distinct().ToList();
                fields.Add(new TemplateField
                {
                    Id = choice.Id,
                    Label = choice.Label,
                    Type = "computed",
                    Group = "options",
                    Compute = new TemplateCompute { Lookup = dependsOn[0], Table = table },
                    DependsOn = dependsOn,
                });
            }

            var regions = new Dictionary<string, TemplateRegion>(StringComparer.Ordinal);
            foreach (var pending in this._regions)
            {
                regions[pending.Id] = new TemplateRegion
                {
                    When = pending.Rule is { Readable: true } rule ? this.Converted(rule, fields, pending.InList) : null,
                    Description = "Shown when " + pending.Said + ".",
                };
            }

            return (fields, regions);
        }

        /// <summary>The fields a condition reads.</summary>
        private static IEnumerable<string> Inputs(TemplateCondition condition)
        {
            var inputs = new List<string>();
            if (condition.Field is { } field)
            {
                inputs.Add(field);
            }

            if (condition.Not is { } not)
            {
                inputs.AddRange(Inputs(not));
            }

            inputs.AddRange((condition.All ?? []).Concat(condition.Any ?? []).SelectMany(part => Inputs(part)));
            return [.. inputs];
        }

        /// <summary>A copy of a field, its identifier prefixed with the list's.</summary>
        private static TemplateField Renamed(TemplateField field, string list) => new()
        {
            Id = list + char.ToUpperInvariant(field.Id[0]) + field.Id[1..],
            Label = field.Label,
            Type = field.Type,
            Options = field.Options,
            Hint = field.Hint,
        };

        /// <summary>Records what a rule says of the variables it reads.</summary>
        private void Compared(MarkupCondition? rule)
        {
            switch (rule)
            {
                case MarkupCondition.Truth truth: this.UseOf(truth.Variable).AsTruth = true; break;
                case MarkupCondition.Is @is: this.UseOf(@is.Variable).Compared.Add(@is.Value); break;
                // This only registers the variable so that it is asked.
                case MarkupCondition.Answered answered: this.UseOf(answered.Variable); break;
                case MarkupCondition.Not not: this.Compared(not.Inner); break;
                case MarkupCondition.All all: all.Parts.ToList().ForEach(this.Compared); break;
                case MarkupCondition.Any any: any.Parts.ToList().ForEach(this.Compared); break;
            }
        }

        /// <summary>
        /// The field a variable is asked by: its kind from its declaration, else from its format or from how the rules use it.
        /// </summary>
        private TemplateField Field(string name, Use use)
        {
            var label = this._grammar.LabelOf(name);
            var id = this.IdOf(name, label);
            var archived = this.Known(use.Name);
            // A carried computation becomes a computed field whose inputs are renamed to form ids.
            if (this.Carried(use))
            {
                this._found.Add(MarkupGists.WorkedOutCarried, name);
                return new TemplateField { Id = id, Label = archived!.Label is { Length: > 0 } known ? known : label, Type = "computed", Group = "matter", Compute = this.WithIds(archived.Compute!) };
            }

            // These kinds are not asked for, so the type is found as for an undeclared variable.
            if (archived is { Type: "computation" or "itemNumber" })
            {
                archived = null;
            }

            // The declared type comes first, then the format, then use. Compared values make an
            // enum, a variable tested as true or false and never printed makes a bool, and
            // anything else is text.
            var type = archived?.Type
                ?? TypeFromFormat(use.Format)
                ?? (use.Compared.Count > 0 ? "enum" : use.AsTruth && !use.Printed ? "bool" : "text");

            // A number inside a list is asked for as text.
            if (type == "number" && this.ItemOf(use.Name, use.List) != null)
            {
                type = "text";
            }

            // The kind is reported as guessed when it came from use, unless the markup listed its
            // own choices.
            if (archived is null && !use.Chosen && (type is "bool" or "enum" || use.Compared.Count > 0 && type != "enum"))
            {
                this._guessed.Add(label);
            }

            // Declared options come first and compared values add to them; duplicates are removed
            // by label ignoring case, then by code.
            var options = type == "enum"
                ? (archived?.Options ?? []).Concat(use.Compared).Distinct(StringComparer.OrdinalIgnoreCase)
                    .Select(option => new TemplateEnumOption { Code = VbaPatterns.CodeOf(option), Label = option })
                    .DistinctBy(option => option.Code).ToList()
                : [];

            return new TemplateField
            {
                Id = id,
                Label = archived?.Label is { Length: > 0 } title ? title : label,
                Type = type,
                Options = options,
                Hint = archived?.Prompt,
                Group = use.Printed ? "matter" : "options",
                Binding = archived?.Computed is { } live ? new TemplateBinding { SourceId = "computed", EntityPath = live } : null,
            };
        }

        /// <summary>Whether a variable's value is computed by its known rule, from inputs the form asks outside any list.</summary>
        private bool Carried(Use use)
        {
            // A computation is not carried when it is used in a list or counts a repeat the file
            // does not have.
            if (this.Known(use.Name)?.Compute is not { } compute || use.List is not null || (compute.Count is { } dialog && this.ListIdOf(dialog) is null))
            {
                return false;
            }

            // Every input other than the counted list must not be a list item.
            return Calculations.Inputs(compute).All(input => input == compute.Count || !this._uses.TryGetValue(input, out var other) || other.List is null);
        }

        /// <summary>The identifier of the list a repeat's name in the markup stands for.</summary>
        private string? ListIdOf(string dialog) => this._lists.FirstOrDefault(list => string.Equals(list.Value.Dialog, dialog, StringComparison.OrdinalIgnoreCase)).Key;

        /// <summary>The same rule, with its inputs given the identifiers of the fields the form asks.</summary>
        private TemplateCompute WithIds(TemplateCompute compute) =>
            new TemplateCompute
            {
                Sum = this.IdsOf(compute.Sum),
                Subtract = this.IdsOf(compute.Subtract),
                Join = this.IdsOf(compute.Join),
                Separator = compute.Separator,
                Multiply = compute.Multiply is { } multiply ? this.IdOf(multiply) : null,
                By = compute.By,
                Date = compute.Date is { } date ? this.IdOf(date) : null,
                Add = compute.Add,
                Unit = compute.Unit,
                FirstOfMonth = compute.FirstOfMonth,
                Lookup = compute.Lookup is { } lookup ? this.IdOf(lookup) : null,
                Table = compute.Table,
                Count = compute.Count is { } count ? this.ListIdOf(count) : null,
                Formatted = compute.Formatted is { } formatted ? this.IdOf(formatted) : null,
                Decimals = compute.Decimals,
                Grouped = compute.Grouped,
            };

        /// <summary>The kind a field's format switch suggests.</summary>
        private static string? TypeFromFormat(string? format)
        {
            if (string.IsNullOrWhiteSpace(format))
            {
                return null;
            }

            var lower = format.ToLowerInvariant();
            // Date words are tested first. Examples: "yyyy" gives date, "$#,##0.00" gives money,
            // and "Nine" gives number.
            return lower.Contains("date") || lower.Contains("yyyy") || lower.Contains("1990") || lower.Contains("mmmm")
                ? "date"
                : lower.Contains("9,999") || lower.Contains("currency") || lower.Contains("#,##") || lower.Contains("money") || lower.Contains('$') || lower.Contains("dollar")
                    ? "money"
                    : InWords.IsMatch(format)
                        ? "number"
                        : null;
        }

        /// <summary>The rule as a condition over the form's fields, or <c>null</c> when it reads a variable the form does not ask.</summary>
        private TemplateCondition? Converted(MarkupCondition rule, List<TemplateField> fields, string? list)
        {
            switch (rule)
            {
                case MarkupCondition.Truth truth when For(truth.Variable) is { } field:
                    // A truth test on a field that is not a bool means "answered"; on a bool field
                    // it means "Yes".
                    return field.Type != "bool"
                        ? new TemplateCondition
                        {
                            Field = field.Id,
                            Answered = true
                        }
                        : new TemplateCondition
                        {
                            Field = field.Id,
                            EqualTo = "Yes"
                        };

                case MarkupCondition.Is @is when For(@is.Variable) is { } field:
                    return new TemplateCondition
                    {
                        Field = field.Id,
                        EqualTo = field.Type == "enum" ? field.Options.FirstOrDefault(option => string.Equals(option.Label, @is.Value, StringComparison.OrdinalIgnoreCase))?.Code ?? VbaPatterns.CodeOf(@is.Value) : @is.Value,
                    };
                case MarkupCondition.Answered answered when For(answered.Variable) is { } field:
                    return new TemplateCondition { Field = field.Id, Answered = true };
                // A Not, All or Any whose parts do not all convert gives null.
                case MarkupCondition.Not not when this.Converted(not.Inner, fields, list) is { } inner:
                    return new TemplateCondition { Not = inner };
                case MarkupCondition.All all:
                {
                    var parts = all.Parts.Select(part => this.Converted(part, fields, list)).ToList();
                    if (parts.All(part => part is not null))
                    {
                        return new TemplateCondition { All = parts! };
                    }

                    break;
                }
                case MarkupCondition.Any any:
                {
                    var parts = any.Parts.Select(part => this.Converted(part, fields, list)).ToList();
                    if (parts.All(part => part is not null))
                    {
                        return new TemplateCondition { Any = parts! };
                    }

                    break;
                }
            }

            return null;

            TemplateField? For(string variable)
            {
                var item = this.ItemOf(variable, list);
                var id = TemplateAuthoring.FieldFrom(this._grammar.LabelOf(item ?? variable));
                // Inside a list the field is looked for among the list's items. The second lookup
                // finds a field renamed with a list prefix by the end of its id.
                IReadOnlyList<TemplateField> among = item is null ? fields : fields.FirstOrDefault(field => field.Id == list)?.Fields ?? [];
                return among.FirstOrDefault(field => field.Id == id)
                    ?? among.FirstOrDefault(field => field.Id.EndsWith(id ?? "?", StringComparison.OrdinalIgnoreCase));
            }
        }

        /// <summary>Describes the rule in words.</summary>
        private string Describe(MarkupCondition rule) => rule switch
        {
            MarkupCondition.Truth truth => this._grammar.LabelOf(truth.Variable),
            MarkupCondition.Is @is => this._grammar.LabelOf(@is.Variable) + " is " + @is.Value,
            MarkupCondition.Answered answered => this._grammar.LabelOf(answered.Variable) + " is answered",
            MarkupCondition.Not not => "not " + this.Describe(not.Inner),
            MarkupCondition.All all => string.Join(" and ", all.Parts.Select(this.Describe)),
            MarkupCondition.Any any => string.Join(" or ", any.Parts.Select(this.Describe)),
            MarkupCondition.Unread unread => unread.Text,
            _ => "a rule",
        };

        /// <summary>Whether the line, or the table row it stands in, holds a rule already reported.</summary>
        private bool Reported(Paragraph paragraph) => this._reported.Contains(paragraph)
            || paragraph.Ancestors<TableRow>().Any(this._reported.Contains);

        /// <summary>What reading the file found, with one line for everything of each kind.</summary>
        public IEnumerable<ImportNote> Findings(Dictionary<string, TemplateRegion> regions)
        {
            // The summary counts come first, then what Structure and Inline noted.
            var findings = new ImportGists();
            if (this._places > 0)
            {
                findings.Add(MarkupGists.Places, null, this._places);
            }

            var carried = regions.Values.Count(region => region.When is not null);
            if (carried > 0)
            {
                findings.Add(MarkupGists.Ruled, null, carried);
            }

            if (this._choices.Count > 0)
            {
                findings.Add(MarkupGists.Wordings, null, this._choices.Count);
            }

            if (this._repeats > 0)
            {
                findings.Add(MarkupGists.Repeats, null, this._repeats);
            }

            if (this._comments > 0)
            {
                findings.Add(MarkupGists.Comments, null, this._comments);
            }

            foreach (var name in this._guessed)
            {
                findings.Add(MarkupGists.Guessed, name);
            }

            foreach (var region in regions.Where(region => region.Value.When is null))
            {
                findings.Add(MarkupGists.RuleNotCarried, "shown when " + this._regions.First(pending => pending.Id == region.Key).Said);
            }

            foreach (var label in this._uncarried)
            {
                findings.Add(MarkupGists.WordingAsked, label);
            }

            var both = new List<ImportNote>();
            both.AddRange(findings.Notes);
            both.AddRange(this._found.Notes);
            return [.. both];
        }

        /// <summary>A variable the file uses, with what its use says of it.</summary>
        private sealed class Use
        {
            /// <summary>The variable's name in the markup.</summary>
            public required string Name { get; init; }

            /// <summary>Whether the file prints its value somewhere.</summary>
            public bool Printed { get; set; }

            /// <summary>Whether the file uses it outside any repeat.</summary>
            public bool OutsideRepeats { get; set; }

            /// <summary>Whether some rule tests it as true or false.</summary>
            public bool AsTruth { get; set; }

            /// <summary>Whether the markup lists its choices itself.</summary>
            public bool Chosen { get; set; }

            /// <summary>The format switch the file prints it with, when it has one.</summary>
            public string? Format { get; set; }

            /// <summary>The repeat it is used in, when it is.</summary>
            public string? List { get; set; }

            /// <summary>Every value some rule compares it against.</summary>
            public HashSet<string> Compared { get; } = new(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>A region kept until the form is built.</summary>
        private sealed record PendingRegion(string Id, MarkupCondition? Rule, string Said, string? InList);

        /// <summary>A rule standing on a line of its own, with the element it stands for.</summary>
        private sealed record Marker(MarkupToken Token, OpenXmlElement Unit);

        /// <summary>A rule still waiting for its close, with its markers so far and the repeat it is inside.</summary>
        private sealed class Frame(Marker open, string? inList)
        {
            public Marker Open { get; } = open;

            /// <summary>
            /// The markers start with the open rule; Make expects it first and the close last.
            /// </summary>
            public List<Marker> Markers { get; } = [open];

            public string? InList { get; } = inList;
        }

        /// <summary>An alternative wording kept until the form is built.</summary>
        private sealed record PendingChoice(string Id, string Label, IReadOnlyList<(MarkupCondition? When, string Text)> Branches);
    }
}
