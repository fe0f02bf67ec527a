using System.Text;
using System.Text.RegularExpressions;
using Lornetec.HttpListener.Create.Configuration;
using Lornetec.HttpListener.Create.Extensibility;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace Lornetec.HttpListener.Create.Services;

/// <summary>
/// Turns Word's fields into DOCX Create places and brings over whichever field kinds the templates
/// support.
///
/// A place may be a FILLIN, ASK or SET field, a MACROBUTTON that prompts for typing, a REF printing a
/// question's answer, the DOCPROPERTY, DOCVARIABLE and MERGEFIELD fields a mail merge sets, or a form
/// field. Each becomes a question, and the field is replaced by a content control that prints the
/// answer. Conditions and the fields a DMS fills stay Word fields.
/// </summary>
public sealed partial class WordFieldImporter : ITemplateImporter
{
    private const int NotesPerKind = 5;

    public string Id => "fields";

    public string Label => "Word fields";

    [GeneratedRegex(@"^\s*MACROBUTTON\s+(\S+)\s*(.*?)\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    private static partial Regex MacroButton();

    [GeneratedRegex(@"^(?:(?:please|click here (?:and|to)|double[- ]click (?:here )?(?:and|to))\s+)?(?:(?:enter|type|insert|input|provide|select|add)\s+)?(?:the\s+|a\s+|an\s+)?(?:(?:name|text|details) of (?:the\s+)?)?", RegexOptions.IgnoreCase)]
    private static partial Regex PromptLead();

    [GeneratedRegex(@"(?:\s+(?:that\s+)?you\s+want\b.*|\s+to\s+appear\b.*|,?\s+(?:and\s+)?(?:then\s+)?(?:click|press)\s+(?:OK|Enter)\b.*)$", RegexOptions.IgnoreCase)]
    private static partial Regex PromptTail();

    [GeneratedRegex(@"doc(?:ument)?(?:id|no|num(?:ber)?)(?:chunk)?\d*$|generatedstamp$|^(?:dm|dms|imanage|doc)footer$", RegexOptions.IgnoreCase)]
    private static partial Regex DmsProperty();

    [GeneratedRegex(@"^(?:Text|Check|Dropdown)\d+$", RegexOptions.IgnoreCase)]
    private static partial Regex WordsOwnFormName();

    /// <summary>
    /// The word boundary keeps headings like "Updated" from counting as dates.
    /// </summary>
    [GeneratedRegex(@"\bdate\b", RegexOptions.IgnoreCase)]
    private static partial Regex DateHeading();

    public bool CanImport(string? fileName, ReadOnlySpan<byte> head)
    {
        return WordFile.Is(fileName, head);
    }

    public ImportResult Import(Stream source, ImportContext context)
    {
        // The file is edited in a copy in memory, so source is never written to.
        using var buffer = new MemoryStream();
        source.CopyTo(buffer);
        var questions = new Questions();
        var found = new ImportGists();
        var notes = new Notes();

        using (var document = WordprocessingDocument.Open(buffer, true, WordFile.Settings))
        {
            if (document.MainDocumentPart?.Document?.Body is null)
            {
                throw new InvalidDataException("The Word file has no body.");
            }

            var stories = TemplateSlots.Stories(document).ToList();
            var fields = stories.SelectMany(Find).ToList();

            // What stands beside each form field - a table's headings or the paragraph's words - names
            // its question when the form field has no name of its own.
            var beside = fields.Where(field => field.Form is not null)
                .ToDictionary(field => field, FormContext);

            // New controls take ids above any the file already uses.
            var nextSdtId = 1 + stories.SelectMany(story => story.Descendants<SdtId>()).Select(id => id.Val?.Value ?? 0)
                .DefaultIfEmpty(0).Max();

            // ASK and SET set a bookmark a REF may print anywhere in the file, before or after them, so
            // their questions are asked first and the bookmarks they name are mapped to those questions.
            var asked = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var field in fields.Where(field =>
                         !field.Inner && field.Instruction.Kind is "ASK" or "SET" && field.Instruction.Arguments.Count > 0))
            {
                var bookmark = field.Instruction.Arguments[0];
                var questioned = questions.Ask(bookmark, field.Instruction);
                if (questioned is null)
                {
                    notes.Add("unnamed", $"{field.Instruction.Kind} {bookmark} names no question Create can make: rename it to words (such as ClientName)");
                    found.Add(Unnamed, bookmark);
                    continue;
                }

                // If two ASK or SET fields name the same bookmark, REFs print the question the
                // first one made.
                asked.TryAdd(bookmark, questioned);
            }

            foreach (var field in fields)
            {
                var instruction = field.Instruction;
                if (field.Inner)
                {
                    // An inner field is reported only when it would have been a place; any other
                    // inner field is skipped silently.
                    if (PlaceKind(instruction, asked))
                    {
                        notes.Add("inner", $"{instruction.Kind} {Name(instruction)} is inside another field, so it was left as it is and asks nothing yet");
                        found.Add(Inner, Excerpt(field.Code));
                    }

                    continue;
                }

                // Conditions are checked first because PlaceKind never accepts them. Without this
                // step they would be skipped unreported.
                if (Logic.Contains(instruction.Kind))
                {
                    notes.Add(instruction.Kind, instruction.Kind == "IF"
                        ? $"IF field left as a Word field: Create does not turn Word's conditions into its own yet, so mark the text it chooses as a region shown when an answer holds: {Excerpt(field.Code)}"
                        : $"{instruction.Kind} field left as a Word field, since Create's templates have no equivalent yet: {Excerpt(field.Code)}");
                    found.Add(LogicLeft, Excerpt(field.Code));
                    continue;
                }

                // The DMS prints its document number into these when it files the document, so they
                // stay Word fields for the DMS to fill.
                if (PrintsDmsNumber(instruction))
                {
                    notes.Add("dms", $"{instruction.Kind} {Name(instruction)} prints the document number the DMS writes when it files the document, so it stays a Word field");
                    found.Add(DmsNumber, Name(instruction));
                    continue;
                }

                if (!PlaceKind(instruction, asked))
                {
                    continue;
                }

                // This check comes before ASK and SET are removed, so an ASK in a hyperlink stays
                // in place even though its question was already asked.
                if (field.Unplaced is { } why)
                {
                    notes.Add("unplaced", $"{instruction.Kind} {Name(instruction)} {why}, so it was left as a Word field");
                    found.Add(Unplaced, Excerpt(field.Code));
                    continue;
                }

                // ASK and SET print nothing themselves; their questions were asked above.
                if (instruction.Kind is "ASK" or "SET")
                {
                    // ASK and SET print nothing, so they are removed rather than replaced by a
                    // control.
                    field.Remove();
                    continue;
                }

                // beside has an entry for every field with a Form. A FORMTEXT written as a simple
                // field has none, so it falls through to the bookmark lookup.
                var fieldId = FormKinds.Contains(instruction.Kind) && field.Form is { } form
                    ? questions.Form(form, instruction.Kind, beside[field], found)
                    : instruction.Kind switch
                    {
                        "FILLIN" => questions.FillIn(instruction),
                        "MACROBUTTON" => questions.ClickHere(instruction),
                        _ when Named.Contains(instruction.Kind) => questions.Named(instruction),
                        _ => asked.GetValueOrDefault(RefName(instruction)),
                    };
                if (fieldId is null)
                {
                    notes.Add("unnamed", $"{instruction.Kind} {Name(instruction)} names no question Create can make, so it was left as a Word field");
                    found.Add(Unnamed, Excerpt(field.Code));
                    continue;
                }

                var beneath = field.Form is not null ? beside[field] : null;
                var dollar = beneath?.Dollar;
                if (dollar is not null && questions.TypeOf(fieldId) == "money")
                {
                    // A money answer prints its own currency, so the dollar sign written before the
                    // field is taken off.
                    dollar.Text = dollar.Text.TrimEnd()[..^1];
                }

                field.ReplaceWithControl(fieldId, questions.Label(fieldId), nextSdtId++);
                found.Add(FormKinds.Contains(instruction.Kind) ? FormPlaced : Placed, null);

                // A place that ran a macro when clicked now just prints the answer, and the finding
                // says so.
                if (instruction.Kind == "MACROBUTTON" && instruction.Argument(0) is { } macro
                    && !macro.Equals("NoMacro", StringComparison.OrdinalIgnoreCase))
                {
                    notes.Add("macro", $"the place for '{questions.Label(fieldId)}' ran the macro {macro} when double-clicked; Create never runs macros, so the place just prints the answer");
                    found.Add(MacroLeft, questions.Label(fieldId));
                }

                // Word's own document properties are usually known to the firm's directory or matter
                // list, so the finding suggests binding the question there.
                if (instruction.Kind == "DOCPROPERTY" && BuiltInProperties.Contains(Name(instruction)))
                {
                    notes.Add("property", $"'{questions.Label(fieldId)}' is Word's own {Name(instruction)} property, which the firm's directory or matter list usually knows: bind the question there");
                    found.Add(Property, questions.Label(fieldId));
                }
            }

            document.MainDocumentPart.Document.Save();
            foreach (var header in document.MainDocumentPart.HeaderParts)
            {
                header.Header?.Save();
            }

            foreach (var footer in document.MainDocumentPart.FooterParts)
            {
                footer.Footer?.Save();
            }
        }

        // The buffer is read only after the package is disposed, once the edited parts have been
        // written into it.
        return new ImportResult
        {
            Docx = buffer.ToArray(),
            Form = questions.Fields.Count == 0 ? null : new Template
            {
                Id = context.TemplateId,
                Name = Path.GetFileNameWithoutExtension(context.FileName) is { Length: > 0 } name
                    ? name
                    : context.TemplateId,
                Version = 0,
                Fields = questions.Fields,
            },
            Notes = notes.All,
            Findings = [.. found.Notes],
        };
    }

    /// <summary>
    /// Whether the document has any top-level field that prints or asks for an answer.
    /// </summary>
    public static bool HasPlaces(WordprocessingDocument document) =>
        TemplateSlots.Stories(document).SelectMany(Find).Any(field => !field.Inner && PrintsOrAsks(field.Instruction));

    /// <summary>
    /// How many top-level fields print or ask for an answer, and how many are conditions.
    /// </summary>
    public static (int, int) Count(WordprocessingDocument document)
    {
        var fields = TemplateSlots.Stories(document).SelectMany(Find).Where(field => !field.Inner).ToList();
        return (fields.Count(field => PrintsOrAsks(field.Instruction)),
            fields.Count(field => Logic.Contains(field.Instruction.Kind)));
    }

    internal static string? PromptLabel(string prompt) => Questions.FromPrompt(prompt);

    /// <summary>
    /// What asking Create to import this would say, from its bytes alone, never opening the DOCX.
    /// </summary>
    public ImportAssessment Assess(Stream source, ImportContext context)
    {
        return MigrationCensus.Read(source).Assess(MigrationCensus.Reads.Fields);
    }

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so the DMS exclusion applies only to DOCVARIABLE,
    /// DOCPROPERTY and MERGEFIELD.
    /// </summary>
    private static bool PrintsOrAsks(FieldInstruction instruction) =>
        Named.Contains(instruction.Kind) && !PrintsDmsNumber(instruction)
        || FormKinds.Contains(instruction.Kind)
        || instruction.Kind is "FILLIN" or "ASK" or "SET" or "MACROBUTTON";

    private static bool PrintsDmsNumber(FieldInstruction instruction)
    {
        if (instruction.Kind is "DOCPROPERTY" or "DOCVARIABLE" && instruction.Argument(0) is { } name)
        {
            // Only the part after the last '.' is tested, with everything but letters and digits
            // removed. With no '.', LastIndexOf gives -1 and the whole name is used. For example
            // "Custom.Doc-Number 2" is tested as "DocNumber2", which matches.
            return DmsProperty().IsMatch(Regex.Replace(name[(name.LastIndexOf('.') + 1)..], "[^A-Za-z0-9]", string.Empty));
        }

        return false;
    }

    /// <summary>
    /// The words beside a form field: the row and column headings of a table it sits in, else the
    /// text before or after it in its paragraph, else a short heading paragraph above it. A dollar
    /// sign just before the field marks it as money.
    /// </summary>
    private static FormBeside FormContext(FoundField field)
    {
        var first = field.FirstRun;
        var before = first?.Parent is Paragraph
            ? first.ElementsBefore().SelectMany(element => element.Descendants<Text>())
                .LastOrDefault(text => text.Text.Trim().Length > 0)
            : null;
        var dollar = before is not null && before.Text.TrimEnd().EndsWith('$') ? before : null;

        var cell = first?.Ancestors<TableCell>().FirstOrDefault();
        if (cell?.Parent is TableRow row && row.Parent is Table table)
        {
            var cells = row.Elements<TableCell>().ToList();
            var column = cells.IndexOf(cell);
            // The first cell gives the row's label unless the field sits in that cell itself.
            var rowLabel = column > 0 ? CleanLabel(cells[0].InnerText) : null;
            var header = table.Elements<TableRow>().FirstOrDefault();
            // The first row is read as the header, unless the field is in it. ElementAtOrDefault
            // gives null when the header row has fewer cells.
            var headerCell = !ReferenceEquals(header, row) ? header?.Elements<TableCell>().ElementAtOrDefault(column) : null;
            var heading = headerCell is not null ? CleanLabel(headerCell.InnerText) : null;
            var isDate = heading is not null && DateHeading().IsMatch(heading);
            // The column heading is added only when the row has several form fields or the heading
            // mentions a date. For example, row "Client name" with fields under "From" and "To"
            // gives "Client name, From".
            var columnLabel = cells.Count(HasFormField) > 1 || isDate ? heading : null;
            var tableLabel = string.Join(", ", new[] { rowLabel, columnLabel }.Where(words => words is { Length: > 0 }));
            if (tableLabel.Length > 0)
            {
                // A dollar sign wins over a date heading.
                return new FormBeside(tableLabel, dollar is not null ? "money" : isDate ? "date" : null, dollar);
            }
        }

        if (first?.Parent is not Paragraph paragraph)
        {
            return new FormBeside(null, null, null);
        }

        var textBefore = string.Concat(first.ElementsBefore().Select(element => element.InnerText));
        var textAfter = string.Concat((field.LastRun ?? first).ElementsAfter().Select(element => element.InnerText));
        // Tabs split the paragraph, so "Date:\t" before the field gives "Date". The text after the
        // field is used only when nothing before it has letters.
        var label = CleanLabel(textBefore.Split('\t').LastOrDefault(part => part.Trim().Length > 0) ?? string.Empty)
            ?? CleanLabel(textAfter.Split('\t').FirstOrDefault(part => part.Trim().Length > 0) ?? string.Empty);
        // A heading above is used only when the field stands alone in its paragraph.
        if (label is null && textBefore.Trim().Length == 0 && textAfter.Trim().Length == 0)
        {
            // Empty paragraphs are skipped. Meeting a table or other non-paragraph first yields
            // null, so no heading is taken across it.
            var previous = paragraph.ElementsBefore().Reverse()
                .FirstOrDefault(element => element is not Paragraph || ParagraphRuns.TextOf((Paragraph)element).Trim().Length > 0) as Paragraph;
            if (previous is not null)
            {
                var previousText = ParagraphRuns.TextOf(previous);
                // Text over 60 characters, or ending in '.', reads as a sentence rather than a
                // heading and is not used.
                if (previousText is not null && previousText.Trim().Length <= 60
                    && CleanLabel(previousText) is { } cleanedHeading && !cleanedHeading.EndsWith('.'))
                {
                    label = cleanedHeading;
                }
            }
        }

        return new FormBeside(label, dollar is not null ? "money" : null, dollar);

        static bool HasFormField(TableCell tableCell) =>
            tableCell.Descendants<FieldChar>().Any(fieldChar => fieldChar.FormFieldData is not null);

        static string? CleanLabel(string text)
        {
            // For example "Amount ($" becomes "Amount". Text with no letters, such as "$" or
            // "___", names nothing.
            var cleaned = Regex.Replace(text, @"\s+", " ").Trim().TrimEnd(':', '$', '(', ' ');
            if (!cleaned.Any(char.IsLetter))
            {
                return null;
            }

            return cleaned.Length > 60 ? cleaned[..60].TrimEnd() : cleaned;
        }
    }

    private static bool PlaceKind(FieldInstruction instruction, IReadOnlyDictionary<string, string> asked) =>
        PrintsOrAsks(instruction) || asked.ContainsKey(RefName(instruction));

    private static string RefName(FieldInstruction instruction) =>
        instruction.Kind == "REF" ? instruction.Argument(0) ?? string.Empty : instruction.RawKind;

    private static string Name(FieldInstruction instruction) =>
        instruction.Kind == "MACROBUTTON"
            ? "'" + DisplayText(instruction) + "'"
            : instruction.Argument(0) ?? instruction.RawKind;

    private static string DisplayText(FieldInstruction instruction)
    {
        var match = MacroButton().Match(instruction.Text);
        return match.Success ? match.Groups[2].Value : string.Empty;
    }

    private static string Excerpt(string code)
    {
        var excerpt = Regex.Replace(code, @"\s+", " ").Trim();
        // Long code is cut to 117 characters plus "...", 120 in all.
        return excerpt.Length > 120 ? excerpt[..117] + "..." : excerpt;
    }

    /// <summary>
    /// Every field in a story, simple or complex, in the order they close. A field inside another's
    /// code is marked inner, and its code is added to the code of the fields around it.
    /// </summary>
    private static List<FoundField> Find(OpenXmlElement story)
    {
        var fields = new List<FoundField>();
        var open = new Stack<FoundField>();

        void Code(string text)
        {
            // A nested field's code, in braces, is added to every enclosing field still reading
            // code, so an outer IF's code includes the inner field's code.
            foreach (var field in open.Where(outer => !outer.Separated))
            {
                field.Append(text);
            }
        }

        foreach (var element in story.Descendants())
        {
            if (element is SimpleField simple)
            {
                var instruction = simple.Instruction?.Value ?? string.Empty;
                // A simple field is inner when a complex field is open around it or it lies inside
                // another simple field.
                fields.Add(new FoundField(simple) { Inner = open.Count > 0 || simple.Ancestors<SimpleField>().Any() });
                Code(" { " + instruction + " } ");
            }
            else if (element is Run run && !run.Ancestors<SimpleField>().Any())
            {
                foreach (var child in run.ChildElements)
                {
                    if (child is FieldCode code)
                    {
                        Code(code.Text);
                    }
                    else if (child is FieldChar fieldChar && fieldChar.FieldCharType is { } type)
                    {
                        var kind = type.Value;
                        if (kind == FieldCharValues.Begin)
                        {
                            Code(" { ");
                            open.Push(new FoundField(null) { Inner = open.Count > 0, Form = fieldChar.FormFieldData });
                        }
                        else if (kind == FieldCharValues.Separate && open.Count > 0)
                        {
                            open.Peek().Separated = true;
                        }
                        else if (kind == FieldCharValues.End && open.Count > 0)
                        {
                            // The field is popped before " } " is appended, so its closing brace
                            // goes only to the fields around it.
                            var closed = open.Pop();
                            closed.Add(run);
                            closed.Close();
                            // Fields are listed in the order they close, so an inner field comes
                            // before the one around it.
                            fields.Add(closed);
                            Code(" } ");
                        }
                    }
                }

                // Every open field takes the run, including the run holding its own begin
                // character. The run with the end character reaches the closed field through
                // closed.Add above.
                foreach (var field in open)
                {
                    field.Add(run);
                }
            }
        }

        return fields;
    }

    private static readonly HashSet<string> Named = new(StringComparer.Ordinal) { "DOCVARIABLE", "DOCPROPERTY", "MERGEFIELD" };

    private static readonly ImportGist Placed = new("place", ImportConfidence.Carried, "Carried 1 Word field as a place to fill in", "Carried {0} Word fields as places to fill in");

    private static readonly ImportGist Unnamed = new("place", ImportConfidence.Rebuild, "1 Word field names no question, so it wasn't carried: rename it in words", "{0} Word fields name no question, so they weren't carried: rename them in words");

    private static readonly ImportGist Inner = new("place", ImportConfidence.Check, "1 Word field sits inside another, so it wasn't carried yet", "{0} Word fields sit inside others, so they weren't carried yet");

    private static readonly ImportGist LogicLeft = new("condition", ImportConfidence.Rebuild, "1 Word condition (an IF field) wasn't carried: make the text it chooses optional instead", "{0} Word conditions (IF fields and the like) weren't carried: make the text each chooses optional instead");

    private static readonly ImportGist Unplaced = new("place", ImportConfidence.Check, "1 Word field in a link, a tracked change or across paragraphs wasn't carried", "{0} Word fields in links, tracked changes or across paragraphs weren't carried");

    private static readonly ImportGist MacroLeft = new("place", ImportConfidence.Carried, "1 place ran a macro when clicked: Create never runs macros, so it just prints the answer", "{0} places ran a macro when clicked: Create never runs macros, so each just prints the answer");

    private static readonly ImportGist Property = new("question", ImportConfidence.Check, "1 question is a document property such as Author: link it to your directory or matter list", "{0} questions are document properties such as Author: link them to your directory or matter list");

    private static readonly ImportGist FormPlaced = new("question", ImportConfidence.Carried, "Carried 1 Word form field as a question", "Carried {0} Word form fields as questions");

    private static readonly ImportGist FormNumbered = new("question", ImportConfidence.Check, "1 Word form field had only Word's own name and no words beside it, so it was numbered: name it", "{0} Word form fields had only Word's own names and no words beside them, so they were numbered: name them");

    private static readonly ImportGist FormWorkedOut = new("question", ImportConfidence.Check, "1 Word form field was worked out by Word, so it is asked: make it a worked-out question", "{0} Word form fields were worked out by Word, so they are asked: make them worked-out questions");

    private static readonly ImportGist DmsNumber = new("place", ImportConfidence.Carried, "1 field prints the document number your DMS writes into the file, so it stays a Word field for the DMS to fill", "{0} fields print the document number your DMS writes into the file, so they stay Word fields for the DMS to fill");

    private static readonly HashSet<string> FormKinds = new(StringComparer.Ordinal) { "FORMTEXT", "FORMCHECKBOX", "FORMDROPDOWN" };

    private static readonly HashSet<string> Logic = new(StringComparer.Ordinal)
    {
        "IF", "COMPARE", "SKIPIF", "NEXTIF", "NEXT", "MERGEREC", "MERGESEQ", "DATABASE", "AUTOTEXT", "AUTOTEXTLIST",
        "GLOSSARY", "QUOTE", "=", "GOTOBUTTON", "PRINT", "ADDIN",
    };

    private static readonly HashSet<string> BuiltInProperties = new(StringComparer.OrdinalIgnoreCase)
    {
        "Author", "Company", "Manager", "Title", "Subject", "Keywords", "Category", "Comments", "LastSavedBy",
    };

    private sealed record FormBeside(string? Label, string? Type = null, Text? Dollar = null);

    /// <summary>
    /// A field, which may stretch over several runs: a simple field holds all of its code in one
    /// instruction, a complex one opens with a begin character, may carry a separator before its
    /// result, and closes with an end character.
    /// </summary>
    private sealed class FoundField
    {
        private bool _mixed;
        private readonly List<Run> _runs = new();
        private readonly List<Run> _result = new();
        private readonly StringBuilder _code = new();

        /// <summary>
        /// A simple field, which keeps all of its code in one instruction.
        /// </summary>
        public FoundField(SimpleField? simple)
        {
            Simple = simple;
            if (simple is not null)
            {
                _code.Append(simple.Instruction?.Value);
                Instruction = FieldInstruction.Parse(Code);
            }
        }

        /// <summary>
        /// The field's expression, without its begin, separator and end characters.
        /// </summary>
        public FieldInstruction Instruction { get; private set; } = FieldInstruction.Parse(string.Empty);

        /// <summary>
        /// A simple field, or null for one written with field characters.
        /// </summary>
        public SimpleField? Simple { get; }

        /// <summary>
        /// Another field's code sits around this one.
        /// </summary>
        public bool Inner { get; init; }

        /// <summary>
        /// A form field's options and state.
        /// </summary>
        public FormFieldData? Form { get; init; }

        /// <summary>
        /// The run at which the field starts.
        /// </summary>
        public Run? FirstRun =>
            Simple?.Descendants<Run>().FirstOrDefault() ?? _runs.FirstOrDefault();

        /// <summary>
        /// The run at which the field ends.
        /// </summary>
        public Run? LastRun =>
            Simple?.Descendants<Run>().LastOrDefault() ?? _runs.LastOrDefault();

        /// <summary>
        /// Set once the field's separator character has been read, so what follows is its result
        /// rather than its code.
        /// </summary>
        public bool Separated { get; set; }

        /// <summary>
        /// The field's instruction, assembled so far.
        /// </summary>
        public string Code => _code.ToString();

        /// <summary>
        /// More of the instruction.
        /// </summary>
        public void Append(string code)
        {
            _code.Append(code);
        }

        /// <summary>
        /// A run the field stretches over.
        /// </summary>
        public void Add(Run run)
        {
            // The same run can arrive twice in a row, once at its end character and once from the
            // loop over open fields, so it is kept once.
            if (_runs.Count > 0 && ReferenceEquals(_runs[^1], run))
            {
                return;
            }

            _runs.Add(run);

            // If a run holds field characters or code beside text, the field is mixed, and
            // replacing the field would take that text with it.
            var fieldRun = run.ChildElements.Any(child => child is FieldChar or FieldCode);
            if (fieldRun && run.ChildElements.Any(child => child is not FieldChar && child is not FieldCode
                && child is not RunProperties))
            {
                _mixed = true;
            }

            // Result runs are those after the separator with no field characters. Their formatting
            // styles the placeholder.
            if (Separated && !fieldRun)
            {
                _result.Add(run);
            }
        }

        public void Close()
        {
            Instruction = FieldInstruction.Parse(Code);
        }

        /// <summary>
        /// A reason the field can't be replaced by a control of its own, or null when it can.
        /// </summary>
        public string? Unplaced
        {
            get
            {
                if (Simple is not null)
                {
                    if (Simple.Ancestors<SdtElement>().Any())
                    {
                        return "is already inside a content control";
                    }

                    return Simple.Parent is Paragraph
                        ? null
                        : "is inside a hyperlink or a tracked change";
                }

                if (_mixed)
                {
                    return "shares its runs with text";
                }

                // A complex field always has at least its end run here, since Find adds that run
                // before closing it.
                if (_runs[0].Ancestors<SdtElement>().Any())
                {
                    return "is already inside a content control";
                }

                var from = _runs[0].Parent;
                if (from is not Paragraph paragraph || _runs.Any(run => !ReferenceEquals(run.Parent, paragraph)))
                {
                    return "runs over more than one paragraph, a hyperlink or a tracked change";
                }

                // ReplaceWithControl removes every sibling from the first run to the last. Only
                // runs, bookmarks and proofing marks may sit between them, or other content would
                // be lost.
                for (var element = _runs[0].NextSibling(); element is not null; element = element.NextSibling())
                {
                    if (element is not (Run or BookmarkStart or BookmarkEnd or ProofError))
                    {
                        return "has more than text inside it";
                    }

                    if (ReferenceEquals(element, _runs[^1]))
                    {
                        break;
                    }
                }

                return null;
            }
        }

        /// <summary>
        /// Takes the field out of the document.
        /// </summary>
        public void Remove()
        {
            if (Simple is not null)
            {
                Simple.Remove();
                return;
            }

            // Only the field's runs are removed; bookmarks between them stay in the paragraph.
            foreach (var run in _runs)
            {
                run.Remove();
            }
        }

        /// <summary>
        /// Replaces the field with a content control tagged with the question's id, showing the label in
        /// brackets with the character formatting of the field's result. Bookmarks inside the field are
        /// kept beside the control.
        /// </summary>
        public void ReplaceWithControl(string fieldId, string label, int wordId)
        {
            // Formatting comes from the simple field's run, else the first result run, else the
            // run holding the begin character.
            var styled = Simple?.Descendants<Run>().FirstOrDefault() ?? _result.FirstOrDefault() ?? _runs.FirstOrDefault();
            var properties = styled?.RunProperties?.CloneNode(true);
            var placeholder = new Run(new Text("[" + label + "]"));
            if (properties is not null)
            {
                placeholder.PrependChild(properties);
            }

            var control = new SdtRun(
                new SdtProperties(
                    new SdtAlias { Val = label },
                    new Tag { Val = fieldId },
                    new SdtId { Val = wordId },
                    new SdtContentText()),
                new SdtContentRun(placeholder));

            if (Simple is not null)
            {
                Simple.InsertBeforeSelf(control);
                Simple.Remove();
                return;
            }

            _runs[0].InsertBeforeSelf(control);
            for (var element = _runs[0].NextSibling();
                 element is not null && !ReferenceEquals(element, _runs[^1]);
                 element = element.NextSibling())
            {
                if (element is BookmarkStart or BookmarkEnd)
                {
                    control.InsertBeforeSelf(element.CloneNode(true));
                }
            }

            var last = _runs[^1];
            OpenXmlElement current = _runs[0];
            // The next sibling is taken before Remove detaches the current element. The bookmarks
            // copied out above are removed here along with the runs.
            while (true)
            {
                var next = current.NextSibling();
                current.Remove();
                if (ReferenceEquals(current, last) || next is null)
                {
                    break;
                }

                current = next;
            }
        }
    }

    /// <summary>
    /// The questions this import records, one per name, so every place a name fills shares one
    /// question.
    /// </summary>
    private sealed class Questions
    {
        private int _numbered;

        /// <summary>
        /// The field a name already has.
        /// </summary>
        private readonly Dictionary<string, TemplateField> _byId = new(StringComparer.Ordinal);

        /// <summary>
        /// The questions this import has recorded, in the order they were first asked.
        /// </summary>
        public List<TemplateField> Fields { get; } = new();

        public string Label(string fieldId) => _byId[fieldId].Label;

        public string TypeOf(string fieldId) => _byId[fieldId].Type;

        /// <summary>
        /// The question a DOCPROPERTY, DOCVARIABLE or MERGEFIELD prints the answer to, named from the
        /// name it reads.
        /// </summary>
        public string? Named(FieldInstruction instruction)
        {
            if (instruction.Argument(0) is not { } bookmark)
            {
                return null;
            }

            // Only the part before the first '|' names the question.
            return Add(BookmarkImporter.LabelFrom(bookmark.Split('|', StringSplitOptions.None)[0]), Typed(instruction), null, null, false);
        }

        /// <summary>
        /// The question a FILLIN asks, from the prompt inside it.
        /// </summary>
        public string? FillIn(FieldInstruction instruction)
        {
            var prompt = instruction.Argument(0) ?? string.Empty;
            // Without a usable prompt every FILLIN shares the single question "Fill-in".
            return Add(FromPrompt(prompt) ?? "Fill-in", "text", Hinted(prompt), instruction.Switch('d'), false);
        }

        /// <summary>
        /// The question an ASK or SET sets a bookmark with. The bookmark names the question; a SET
        /// gives its value as its second argument and asks nothing, so its question is advanced.
        /// </summary>
        public string? Ask(string name, FieldInstruction instruction)
        {
            // The bookmark fixes the question's id, so REFs find it, while an ASK's label may come
            // from its prompt.
            var question = TemplateAuthoring.FieldFrom(BookmarkImporter.LabelFrom(name));
            if (question is null)
            {
                return null;
            }

            if (instruction.Kind == "SET")
            {
                // A SET gives its value as the default and asks nothing, so the question is marked
                // advanced.
                return Add(BookmarkImporter.LabelFrom(name), "text", null, instruction.Argument(1), true, question);
            }

            var prompt = instruction.Argument(1) ?? string.Empty;
            return Add(FromPrompt(prompt) ?? BookmarkImporter.LabelFrom(name), "text", Hinted(prompt), instruction.Switch('d'), false, question);
        }

        /// <summary>
        /// The question a MACROBUTTON asks: the prompt in its text, such as "[Insert Client Address Here]".
        /// </summary>
        public string? ClickHere(FieldInstruction instruction)
        {
            var label = FromPrompt(WordFieldImporter.DisplayText(instruction).Trim('[', ']', ' ', '<', '>'));
            return label is null
                ? null
                : Add(label, "text", null, null, false);
        }

        /// <summary>
        /// The question a check box, dropdown or text input asks. The field's own name gives the
        /// question's label, unless it is only a name Word made up ("Check45"); then the words beside
        /// the field do, and failing those the field is numbered.
        /// </summary>
        public string? Form(FormFieldData form, string kind, FormBeside context, ImportGists found)
        {
            var named = form.GetFirstChild<FormFieldName>()?.Val?.Value;
            // A name Word made up, such as "Text12", counts as no name.
            var ownName = named is { Length: > 0 } && !WordsOwnFormName().IsMatch(named);
            // This is the label passed to Add. When it comes from nearby words or numbering,
            // distinct is set, so a taken label is numbered rather than merged. A field's own name
            // merges with places of the same name.
            var fieldId = ownName
                ? BookmarkImporter.LabelFrom(named!)
                : context.Label;
            if (fieldId is null)
            {
                // Only numbered form fields advance the count, giving "Form field 1", "Form field
                // 2".
                fieldId = $"Form field {++_numbered}";
                found.Add(FormNumbered, named);
            }

            var hint = Hinted(form.GetFirstChild<StatusText>()?.Val?.Value
                ?? form.GetFirstChild<HelpText>()?.Val?.Value
                ?? string.Empty);

            switch (kind)
            {
                case "FORMCHECKBOX":
                    var check = form.GetFirstChild<CheckBox>();
                    var box = check?.GetFirstChild<Checked>();
                    // A Checked element with no value means ticked; without the element, the
                    // default state decides.
                    var ticked = box is not null ? box.Val is null || box.Val.Value : check?.GetFirstChild<DefaultCheckBoxFormFieldState>()?.Val?.Value == true;
                    return Add(fieldId, "bool", hint, ticked ? "Yes" : "No", false, !ownName);

                case "FORMDROPDOWN":
                    var drawing = form.GetFirstChild<DropDownListFormField>();
                    var entries = drawing is null ? null
                        : drawing.Elements<ListEntryFormField>().Select(entry => entry.Val?.Value)
                            .OfType<string>().Where(entry => entry.Trim().Length > 0).ToList();
                    // A dropdown with no list or no non-blank entries becomes a text question.
                    if (entries is null)
                    {
                        entries = new();
                    }

                    // The default index is preferred over the current selection. An index beyond
                    // the options gives no default.
                    var selected = drawing?.GetFirstChild<DefaultDropDownListItemIndex>()?.Val?.Value
                        ?? drawing?.GetFirstChild<DropDownListSelection>()?.Val?.Value;
                    var options = entries
                        .Select(entry => new TemplateEnumOption { Code = VbaPatterns.CodeOf(entry), Label = entry })
                        .DistinctBy(option => option.Code).ToList();
                    return Add(fieldId, options.Count > 0 ? "enum" : "text", hint,
                        selected is { } picked && picked < options.Count
                            ? options[picked].Code
                            : null,
                        false, !ownName, options);

                default:
                    var typing = form.GetFirstChild<TextInput>();
                    var textKind = typing?.GetFirstChild<TextBoxFormFieldType>()?.Val?.Value;
                    if (textKind == TextBoxFormFieldValues.Calculated)
                    {
                        // Word computed it, which Create's question doesn't yet, so it is reported to be
                        // checked.
                        found.Add(FormWorkedOut, fieldId);
                    }

                    var display = typing?.GetFirstChild<Format>()?.Val?.Value ?? string.Empty;
                    // Date and current-date fields become dates, and numbers with a currency
                    // symbol in their format become money. Calculated fields stay text whatever
                    // the nearby words suggest. Otherwise the type found beside the field applies.
                    var type = textKind == TextBoxFormFieldValues.Date
                        || textKind == TextBoxFormFieldValues.CurrentDate
                        ? "date"
                        : textKind == TextBoxFormFieldValues.Number && display.IndexOfAny(new[] { '$', '£', '€', '¥' }) >= 0
                            ? "money"
                            : textKind == TextBoxFormFieldValues.Calculated
                                ? "text"
                                : context.Type ?? "text";
                    // Only a text question takes a default, and only a non-blank one.
                    var nondefault = type == "text"
                        ? typing?.GetFirstChild<DefaultTextBoxFormFieldString>()?.Val?.Value is { Length: > 0 } text && text.Trim().Length > 0 ? text : null
                        : null;
                    return Add(fieldId, type, hint, nondefault, false, !ownName);
            }
        }

        private string? Add(string label, string type, string? hint, string? @default, bool advanced, string? id = null)
        {
            return Add(label, type, hint, @default, advanced, false, null, id);
        }

        /// <summary>
        /// Records a question, bringing others of the same name together so every place a name is
        /// filled reads and is asked the same.
        ///
        /// A name first recorded as text takes the type a later place gives it. With
        /// <paramref name="distinct"/>, a name already taken gets a number instead.
        /// </summary>
        private string? Add(string label, string type, string? hint, string? @default, bool advanced,
            bool distinct, IReadOnlyList<TemplateEnumOption>? options = null, string? id = null)
        {
            // Apostrophes are dropped before the id is made, so "Client's name" and "Clients name"
            // share an id.
            id ??= TemplateAuthoring.FieldFrom(label.Replace("'", string.Empty, StringComparison.Ordinal));
            if (id is null)
            {
                return null;
            }

            // For example "Client name" taken becomes "Client name 2", then "Client name 3".
            if (distinct && _byId.ContainsKey(id))
            {
                var first = label;
                var n = 2;
                while (_byId.ContainsKey(id))
                {
                    label = $"{first} {n}";
                    id = TemplateAuthoring.FieldFrom(label.Replace("'", string.Empty, StringComparison.Ordinal)) ?? id;
                    n++;
                }
            }

            // A repeated name returns the first question's id and keeps its label, hint and
            // default.
            if (_byId.TryGetValue(id, out var existing))
            {
                if (existing.Type == "text" && type != "text")
                {
                    // The upgraded field replaces the old one at the same index, so Fields keeps
                    // the order questions were first asked.
                    var index = Fields.IndexOf(existing);
                    existing = new TemplateField
                    {
                        Id = existing.Id,
                        Label = existing.Label,
                        Type = type,
                        Hint = existing.Hint,
                        Default = existing.Default,
                        Advanced = existing.Advanced,
                    };
                    _byId[id] = existing;
                    Fields[index] = existing;
                }

                return id;
            }

            var field = new TemplateField
            {
                Id = id,
                Label = label,
                Type = type,
                Hint = hint,
                Default = @default,
                Advanced = advanced,
                Options = options ?? Array.Empty<TemplateEnumOption>(),
            };
            _byId[id] = field;
            Fields.Add(field);
            return id;
        }

        /// <summary>
        /// The type a field's format switch gives it: a date picture makes a date, a currency or
        /// two-decimal number picture makes money.
        /// </summary>
        private static string Typed(FieldInstruction instruction) =>
            instruction.Switch('@') is not null
                ? "date"
                : instruction.Switch('#') is { } formatted
                  && (formatted.IndexOfAny(new[] { '$', '£', '€', '¥' }) >= 0 || formatted.Contains(".00", StringComparison.Ordinal))
                    ? "money"
                    : "text";

        /// <summary>
        /// The label a prompt asks for, once its request ("Please type the ...") and its closing
        /// instructions ("... and click OK") are taken away, starting with a capital letter; null when
        /// nothing starting with a letter is left.
        /// </summary>
        internal static string? FromPrompt(string prompt)
        {
            // For example "Please type the client's name and click OK" gives "Client's name".
            var label = PromptTail().Replace(PromptLead().Replace(prompt.Trim(), string.Empty), string.Empty)
                .Trim().TrimEnd(':', '?', '.', ' ');
            // Returns null when nothing is left, or the rest starts with a digit or a symbol.
            if (label.Length == 0 || !char.IsLetter(label[0]))
            {
                return null;
            }

            return char.ToUpperInvariant(label[0]) + label[1..];
        }

        private static string? Hinted(string prompt)
        {
            var hint = prompt.Trim();
            return hint.Length > 0 ? hint : null;
        }
    }

    /// <summary>
    /// What was noted, grouped by kind: the first few of a kind are kept, any more are counted.
    /// </summary>
    private sealed class Notes
    {
        private readonly Dictionary<string, (List<string> Notes, int Count)> _kinds = new(StringComparer.Ordinal);

        /// <summary>
        /// <paramref name="note"/> about something of the kind <paramref name="kind"/> names.
        /// </summary>
        public void Add(string kind, string note)
        {
            if (!_kinds.TryGetValue(kind, out var group))
            {
                group = (new List<string>(), 0);
            }

            // A repeated note of a kind is dropped and not counted.
            if (group.Notes.Contains(note))
            {
                return;
            }

            if (group.Notes.Count < NotesPerKind)
            {
                group.Notes.Add(note);
            }

            _kinds[kind] = (group.Notes, group.Count + 1);
        }

        /// <summary>
        /// For example, eight distinct notes of one kind give five notes and "and 3 more like
        /// that".
        /// </summary>
        public IReadOnlyList<string> All =>
            [.. _kinds.Values.SelectMany(group => group.Count <= group.Notes.Count
                ? group.Notes
                : [.. group.Notes, $"and {group.Count - group.Notes.Count} more like that"])];
    }
}
