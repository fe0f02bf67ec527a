/*
 * Classifies an uploaded migration file from its name, its bytes and the names of files beside it,
 * then says what a migration does with it. Detect runs one else-if chain of signature and
 * extension tests, so only the first test that holds adds candidates. A zip whose extension is not
 * .zip or .hdpkg is opened as Word, and the Word tests each may add a candidate of their own. Each
 * candidate carries an identifier, its label from Labels and a confidence. Detect keeps the
 * highest-ranked candidate and lists up to three runners-up. Pathway takes the chosen format, with
 * any import result and prepared template, and returns the steps and counts shown to the user;
 * ImporterFor maps an identifier to its importer's name.
 */
using System.Collections;
using System.Text;
using System.Text.RegularExpressions;
using Lornetec.HttpListener.Create.Configuration;
using Lornetec.HttpListener.Create.Extensibility;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace Lornetec.HttpListener.Create.Services;

/// <summary>
/// Work out what a file is from one reading of its bytes, and what a
/// migration does about it: is it a Word template, which importer reads it,
/// and what a person still has to do.
/// </summary>
public static partial class MigrationFormats
{
    // The identifiers of the formats a migration can meet.
    public const string HotDocsClassic = "hotDocsClassic";
    public const string HotDocsComponent = "hotDocsComponent";
    public const string HotDocsAuthor = "hotDocsAuthor";
    public const string Zipped = "zipped";
    public const string XpressDox = "xpressDox";
    public const string GhostFill = "ghostFill";
    public const string ContractExpress = "contractExpress";
    public const string Docassemble = "docassemble";
    public const string DocassembleInterview = "docassembleInterview";
    public const string Jinja = "jinja";
    public const string Knackly = "knackly";
    public const string Actionstep = "actionstep";
    public const string ClioDraft = "clioDraft";
    public const string Exari = "exari";
    public const string WordMacros = "wordMacros";
    public const string WordFields = "wordFields";
    public const string MailMerge = "mailMerge";
    public const string Bookmarks = "bookmarks";
    public const string ContentControls = "contentControls";
    public const string TypedMarkers = "typedMarkers";
    public const string ClauseBank = "clauseBank";
    public const string SquareBrackets = "squareBrackets";
    public const string HighlightedBlanks = "highlightedBlanks";
    public const string Word97 = "word97";
    public const string PdfForm = "pdfForm";
    public const string Pdf = "pdf";
    public const string Rtf = "rtf";
    public const string WordPerfect = "wordPerfect";
    public const string HotDocsForm = "hotDocsForm";
    public const string AnswerFile = "answerFile";
    public const string HotDocsLibrary = "hotDocsLibrary";
    public const string Plain = "plain";
    public const string Unreadable = "unreadable";

    // The evidence a component file saved in HotDocs's old binary format is given.
    private const string BinaryComponent = "a HotDocs component file from before 2009, in a format only HotDocs reads";

    /// <summary>The wording a migration names its format with, by identifier.</summary>
    public static readonly IReadOnlyDictionary<string, string> Labels = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        [HotDocsClassic] = "HotDocs Classic",
        [HotDocsComponent] = "HotDocs component file",
        [HotDocsAuthor] = "HotDocs Author package",
        [Zipped] = "Zipped set of files",
        [XpressDox] = "XpressDox",
        [GhostFill] = "GhostFill",
        [ContractExpress] = "Contract Express (once DealBuilder)",
        [Docassemble] = "docassemble",
        [DocassembleInterview] = "docassemble interview",
        [Jinja] = "docassemble or Gavel",
        [Knackly] = "Knackly",
        [Actionstep] = "Actionstep",
        [ClioDraft] = "Clio Draft",
        [Exari] = "Exari",
        [WordMacros] = "Word macro template",
        [WordFields] = "Word fields",
        [MailMerge] = "Mail merge",
        [Bookmarks] = "Word bookmarks",
        [ContentControls] = "Word content controls",
        [TypedMarkers] = "Typed markers",
        [ClauseBank] = "Clause bank (building blocks)",
        [SquareBrackets] = "Precedent with [square brackets]",
        [HighlightedBlanks] = "Precedent with highlighted blanks",
        [Word97] = "Word 97-2003",
        [PdfForm] = "PDF form",
        [Pdf] = "PDF",
        [Rtf] = "Rich Text (RTF)",
        [WordPerfect] = "WordPerfect",
        [HotDocsForm] = "HotDocs form",
        [AnswerFile] = "Answer file",
        [HotDocsLibrary] = "HotDocs library",
        [Plain] = "Plain document",
        [Unreadable] = "Damaged or unknown file",
    };

    /// <summary>The importer that reads <paramref name="format"/>, when one does.</summary>
    public static string? ImporterFor(string format) => format switch
    {
        HotDocsClassic => "hotDocs",
        XpressDox => XpressDox,
        GhostFill => GhostFill,
        Docassemble or Jinja => Jinja,
        Knackly => Knackly,
        Actionstep => Actionstep,
        ContractExpress => ContractExpress,
        SquareBrackets or HighlightedBlanks => "precedent",
        WordMacros => "macros",
        MailMerge or WordFields => "fields",
        Bookmarks => Bookmarks,
        ClioDraft or ContentControls => ContentControls,
        TypedMarkers => "placeholders",
        PdfForm => PdfForm,
        _ => null,
    };

    /// <summary>
    /// What a file is, by examining it: most confident test first, ties broken
    /// by the order written here.
    /// </summary>
    public static DetectedFormat Detect(
        string fileName, byte[] bytes, IReadOnlyCollection<string> beside,
        Func<string, byte[]?> read,
        IReadOnlyList<PlaceholderMarks>? marks = null)
    {
        // The extension is lowercased once, so every extension test below ignores case; a name
        // with no extension gives an empty string and matches none of them.
        var extension = Path.GetExtension(fileName).ToLowerInvariant();
        // Each branch adds zero or more candidates, and because the chain is else-if, the first
        // test that holds is the only one that contributes.
        var candidates = new List<DetectedFormat>();

        // A .cmp that HotDocsComponents.IsComponentFile rejects is taken as the old binary
        // component format, before any signature check. Pathway looks for the BinaryComponent
        // evidence to give conversion steps instead of carrying the file.
        if (extension == ".cmp" && !HotDocsComponents.IsComponentFile(bytes))
        {
            candidates.Add(Format(HotDocsComponent, 0.9, BinaryComponent));
        }
        else if (VbaCompoundFile.HasMagic(bytes))
        {
            // The extension goes into the evidence without its dot and already lowercased, so
            // REPORT.DOC gives "a Word 97-2003 file (doc)".
            candidates.Add(Format(Word97, 0.97, $"a Word 97-2003 file ({extension.TrimStart('.')})"));
        }
        else if (Starts(bytes, "ÿWPC"))
        {
            // NamesBeside gives the component names that would pair with this file. The first of
            // them present in beside, compared without regard to case, is named in the evidence
            // but leaves the confidence at 0.95.
            var component = HotDocsComponents.NamesBeside(fileName).FirstOrDefault(name => beside.Contains(name, StringComparer.OrdinalIgnoreCase));
            candidates.Add(Format(
                WordPerfect,
                0.95,
                [$"a WordPerfect file ({extension.TrimStart('.')})",
                 .. (component is null ? Array.Empty<string>() : [$"a HotDocs component file beside it ({component})"])]));
        }
        else if (extension == ".hft")
        {
            // Judged by extension alone, after the signature tests, so an .hft that starts with a
            // known signature is classed by that signature instead.
            candidates.Add(Format(HotDocsForm, 0.9, "a HotDocs form template (.hft), which only HotDocs fills"));
        }
        else if (extension == ".ttx")
        {
            // Decoded tries strict UTF-8 and falls back to Latin1, so « and » are read correctly
            // both from UTF-8 files and from single-byte Latin1 files before chevrons are counted.
            var text = Decoded(bytes);
            var component = HotDocsComponents.NamesBeside(fileName).FirstOrDefault(name => beside.Contains(name, StringComparer.OrdinalIgnoreCase));
            // A component file beside it raises the confidence from 0.85 to 0.95; the chevron
            // match count goes into the first line of evidence.
            candidates.Add(Format(
                HotDocsClassic,
                component is null ? 0.85 : 0.95,
                [$"a HotDocs text template with {MigrationCensus.Count(HotDocsGrammar.Chevrons().Count(text), "field", "fields")} typed between « and »",
                 .. (component is null ? Array.Empty<string>() : [$"a HotDocs component file beside it ({component})"]),
                 "plain text, which Create reads once Word saves it as a Word file"]));
        }
        else if (MigrationWorkspace.IsLibraryName(fileName))
        {
            using var stream = new MemoryStream(bytes, false);
            // Only the number of titled templates is kept. None gives 0.6 instead of 0.95, so a
            // file with a library's name but no titles is still reported as a library, with less
            // confidence.
            var titled = Services.HotDocsLibrary.Read(stream).Count;
            candidates.Add(Format(
                MigrationFormats.HotDocsLibrary,
                titled > 0 ? 0.95 : 0.6,
                $"a HotDocs library listing {MigrationCensus.Count(titled, "template", "templates")} with their titles"));
        }
        else if (extension is ".anx" or ".xml" && Answers(bytes) is { } saved)
        {
            // Both parts must hold: an .anx or .xml whose root Answers does not recognise falls
            // through to the later tests in the chain.
            candidates.Add(Format(AnswerFile, 0.95, saved));
        }
        else if (Starts(bytes, "%PDF"))
        {
            // Latin1 turns each byte into exactly one char, so the whole PDF, binary streams
            // included, can be searched as text without decoding failing.
            var pdf = Encoding.Latin1.GetString(bytes);
            // Either /AcroForm or /XFA makes it a form at 0.95. The evidence counts /FT entries of
            // type Tx, Btn, Ch or Sig found in the raw text.
            candidates.Add(pdf.Contains("/AcroForm", StringComparison.Ordinal)
                || pdf.Contains("/XFA", StringComparison.Ordinal)
                ? Format(
                    PdfForm,
                    0.95,
                    $"a PDF with {MigrationCensus.Count(Regex.Count(pdf, @"/FT\s*/(Tx|Btn|Ch|Sig)"), "form field", "form fields")} to fill in")
                : Format(Pdf, 0.9, "a PDF with no form fields"));
        }
        else if (Starts(bytes, @"{\rtf"))
        {
            // RtfFile can yield both HotDocsClassic and Rtf, and the ranking below picks between
            // them.
            candidates.AddRange(RtfFile(bytes, fileName, beside));
        }
        else if (extension == ".cmp" && HotDocsComponents.IsComponentFile(bytes))
        {
            // The file a HotDocs template keeps beside it: its variables,
            // read with the template it belongs to.
            using var stream = new MemoryStream(bytes, false);
            // HotDocsComponents.Read returns the variables; only their count reaches the evidence.
            var variables = HotDocsComponents.Read(stream);
            // This reverses the pairing test: a name in beside is this component's template when
            // NamesBeside of that name includes this file's name, ignoring case.
            var template = beside.FirstOrDefault(name => HotDocsComponents.NamesBeside(name).Contains(fileName, StringComparer.OrdinalIgnoreCase));
            candidates.Add(Format(
                HotDocsComponent,
                0.98,
                $"a HotDocs component file with {MigrationCensus.Count(variables.Count, "variable", "variables")}",
                template is null ? "no template beside it" : $"read with the template beside it ({template})"));
        }
        else if (extension is ".yml" or ".yaml")
        {
            // docassemble files that ask the questions and name the templates
            // their documents are made from.
            var interview = Encoding.UTF8.GetString(bytes);
            // Multiline makes ^ match at every line start, so each question: key counts, indented
            // or not and with or without a leading list dash.
            var questions = Regex.Count(interview, @"^\s*-?\s*question:", RegexOptions.Multiline);
            // Each distinct .docx named after "template file" or "docx template file" becomes one
            // line of evidence; repeats of the same name are dropped by Distinct.
            var templates = Regex.Matches(interview, @"(?:docx template file|template file)\s*:\s*(?<name>\S+\.docx)")
                .Select(match => match.Groups["name"].Value).Distinct().ToList();
            // With neither a question nor a template reference, the file is reported as Unreadable
            // at 0.5. Because that is a candidate, the 0.6 fallback below does not replace it.
            candidates.Add(questions + templates.Count <= 0
                ? Format(Unreadable, 0.5, "a YAML file that is not a docassemble interview")
                : Format(
                    DocassembleInterview,
                    0.95,
                    [$"a docassemble interview asking {MigrationCensus.Count(questions, "question", "questions")}",
                     ..templates.Select(name => $"its documents are made from {name}")]));
        }
        else if (Starts(bytes, "PK\u0003\u0004"))
        {
            // A zip: a HotDocs package, a zip of files, or else a Word file.
            candidates.AddRange(extension switch
            {
                ".hdpkg" => Package(bytes),
                ".zip" => Zip(bytes),
                _ => Word(fileName, bytes, beside, read, marks),
            });
        }

        // Reached only with an empty list: when no branch matched, or when Package or Zip could
        // not open the archive. Every Word path yields at least one candidate, so an opened zip
        // without a .zip or .hdpkg extension never lands here.
        if (candidates.Count == 0)
        {
            candidates.Add(Format(Unreadable, 0.6, "not a Word, PDF or HotDocs file Create can open"));
        }

        // OrderByDescending is a stable sort, so candidates with equal confidence keep the order
        // they were added in, and the earlier test wins a tie.
        var ranked = candidates.OrderByDescending(candidate => candidate.Confidence).ToList();
        // The winner keeps its evidence. Also holds up to three other identifiers, each once at
        // its best confidence, with evidence cleared. Example: HotDocsClassic 0.65, XpressDox 0.5
        // and Plain 0.3 give HotDocsClassic, with Also holding XpressDox then Plain.
        return ranked[0] with
        {
            Also = ranked.Skip(1)
                .Where(candidate => candidate.Id != ranked[0].Id)
                .DistinctBy(candidate => candidate.Id)
                .Take(3)
                .Select(candidate => candidate with { Evidence = [] })
                .ToList(),
        };
    }

    /// <summary>What a migration does about a file of this format, with the counts of what it carries.</summary>
    public static MigrationPathwayView Pathway(
        DetectedFormat format, Extensibility.ImportResult? imported,
        PreparedWordTemplate? prepared, IReadOnlyList<string> problems)
    {
        // Without an import there are no findings, so Clauses and the carried, check and dropped
        // tallies are zero, and ForPerson counts only the problems passed in.
        var findings = imported is null
            ? (IReadOnlyList<ImportNote>)[]
            : ImportFindings.Of(imported);
        // Fields come only from the import's form; a prepared template contributes its slot count
        // instead, in Questions below.
        var fields = imported?.Form?.Fields ?? [];
        // Regions from the prepared template take precedence over the import's. With neither, an
        // empty dictionary gives zero conditions and zero repeats.
        IReadOnlyDictionary<string, TemplateRegion> regions = prepared?.Regions ?? imported?.Form?.Regions ?? new Dictionary<string, TemplateRegion>();

        // Questions takes the larger of two counts: fields, where a list counts itself plus each
        // of its fields, and prepared slots. Example: a text field and a list of three fields give
        // 1 + 4 = 5, so with 3 slots Questions is 5. Conditions are regions with no Repeat,
        // Clause, Clauses or Block.
        var counts = new MigrationPathwayCounts
        {
            Questions = Math.Max(fields.Sum(field => field.Type == "list" ? 1 + field.Fields.Count : 1), prepared?.Slots.Count ?? 0),
            Conditions = regions.Values.Count(region => region.Repeat == null && region.Clause == null && region.Clauses == null && region.Block == null),
            Repeats = regions.Values.Count(region => region.Repeat != null),
            Clauses = findings.Count(finding => finding.Kind == "clause"),
            ForPerson = findings.Count(finding => finding.Confidence != ImportConfidence.Carried) + problems.Count,
        };
        // ForPerson above counts every finding that is not Carried, so it already includes the
        // Check and Rebuild findings tallied here.
        var carried = findings.Count(finding => finding.Confidence == ImportConfidence.Carried);
        var checks = findings.Count(finding => finding.Confidence == ImportConfidence.Check);
        var dropped = findings.Count(finding => finding.Confidence == ImportConfidence.Rebuild);

        // Every result is built through this local function, so each path reports the same counts
        // and tallies and differs only in kind, summary and steps.
        MigrationPathwayView converted(string kind, string summary, string[] steps) => new()
        {
            Kind = kind,
            Summary = summary,
            Steps = steps,
            Counts = counts,
            Carried = carried,
            Checks = checks,
            Dropped = dropped,
        };

        // Cases are tried from top to bottom and each one returns. Because of the when clauses, an
        // imported Word 97 file, RTF, HotDocs Classic template or PDF form skips its case and goes
        // on to the general reckoning after the switch.
        switch (format.Id)
        {
            // What the user does about a format Create cannot read yet.
            case Word97 when imported is null:
                return converted(
                    "convertInWordFirst",
                    "Word saves it as a Word file first; then Create reads it like any other.",
                    [
                        "Open it in Word with macros turned off.",
                        "Save it as a Word Template (.dotx), or a Macro-Enabled Template (.dotm) to keep its macros for Create to read.",
                        "Add the saved file here.",
                    ]
                );
            case Rtf when imported is null:
                return converted(
                    "convertInWordFirst",
                    "Word saves it as a Word file first; then Create reads it like any other.",
                    [
                        "Open it in Word.",
                        "Save it as a Word Template (.dotx).",
                        "Add the saved file here.",
                    ]
                );
            case HotDocsClassic when imported is null:
                return converted(
                    "convertInWordFirst",
                    "Not a Word file: Word saves it as one, then Create carries its questions, rules and repeats.",
                    [
                        "Open it in Word.",
                        "Save it as a Word Template (.dotx) with the same name, beside its component file.",
                        "Add the saved file here.",
                    ]
                );
            // WordPerfect has no when clause, so it gets conversion steps whether or not something
            // was imported.
            case WordPerfect:
                return converted(
                    "convertInWordFirst",
                    "WordPerfect saves it as a Word file first; then Create reads it like any other.",
                    [
                        "Open it in WordPerfect.",
                        "Save it as a Word document (.docx) with the same name, beside its HotDocs component file if it has one.",
                        "Add the saved file here.",
                    ]
                );
            case HotDocsForm:
                return converted(
                    "rebuild",
                    "A form only HotDocs fills: make a Word version, then Create carries its places.",
                    [
                        "Make the form a Word document, or use the Word template it was made from.",
                        "Mark each blank as a place, or type #[Blank name]# where it goes.",
                        "Add the Word file here.",
                    ]
                );
            case HotDocsLibrary:
                return converted(
                    "carry",
                    "The firm's index of its templates: read for their names, descriptions, folders and component files.",
                    []
                );
            case AnswerFile:
                return converted(
                    "rebuild",
                    "Answers given for one matter, not a template: nothing in it to bring in.",
                    ["Keep it beside the template these answers were for, and add that template."]
                );
            case PdfForm when imported is null:
                return converted(
                    "rebuild",
                    "Create cannot make a good Word draft of this PDF form: make a Word version, then Create carries its places.",
                    [
                        "Make the form a Word document (Word opens a PDF), or use the court's Word version where it publishes one.",
                        "Mark each blank as a place, or type #[Blank name]# where it goes.",
                        "Add the Word file here.",
                    ]
                );
            case Pdf:
                return converted(
                    "rebuild",
                    "Nothing in a PDF says where the blanks are: make a Word version, then mark them.",
                    [
                        "Open it in Word and save it as a Word Template (.dotx).",
                        "Mark each blank as a place.",
                        "Add the Word file here.",
                    ]
                );
            // This case must come before the plain HotDocsComponent case, since only the evidence
            // string attached by Detect's binary .cmp branch tells the two apart.
            case HotDocsComponent when format.Evidence.Contains(BinaryComponent):
                return converted(
                    "convertInWordFirst",
                    "Saved by HotDocs 2008 or earlier, in a format only HotDocs reads: HotDocs saves it as XML, then Create reads it with its template.",
                    [
                        "Open the template in HotDocs 2009 or later.",
                        "Save its component file as XML (Component File Properties, or Save As with XML chosen).",
                        "Add the saved file here, beside its template.",
                    ]
                );
            case HotDocsComponent:
                return converted(
                    "carry",
                    "Read with its template: it says what each question is and how it is asked.",
                    []
                );
            case DocassembleInterview:
                return converted(
                    "carry",
                    "The questions' wording for the templates it names; Create reads each template beside it.",
                    []
                );
            case Zipped:
                return converted(
                    "carry",
                    "Create opened it: what it reads is listed under it, each file read on its own.",
                    []
                );
            case HotDocsAuthor:
                return converted(
                    "carry",
                    "A HotDocs package: Create opened it, and its templates are listed under it, each read with its component file.",
                    []
                );
            // Its building blocks are already the firm's clauses: carrying
            // them is what Import clauses does with a clause-bank file.
            case ClauseBank:
                return converted(
                    "carry",
                    "Its building blocks become clauses in the firm's library: use Import clauses.",
                    []
                );
            case Unreadable:
                return converted(
                    "rebuild",
                    "Create cannot read this file.",
                    ["Open it in the program that made it and save it as a Word file, then add that."]
                );
            // Where nothing in the file names where its wording goes, the
            // person who knows the precedent has to say where each place is:
            // in Word, or by typing the form they would use anywhere else.
            case Plain when counts.Questions == 0:
                // A plain document that did yield questions, through an import or through prepared
                // slots, falls through to the general reckoning below.
                return converted(
                    "rebuild",
                    "Nothing marks where its details go: mark each place in Word, then add it again.",
                    ["In Word, select each detail that changes from matter to matter and make it a content control, or type #[Detail name]# in its place.", "Add the marked file here."]
                );
        }

        // Reached by any identifier the switch did not return for when nothing was imported; its
        // label is named in the summary.
        if (imported is null)
        {
            return converted(
                "rebuild",
                $"Create does not read {format.Label} templates yet: a person marks its places in Word.",
                ["Mark each place as a content control, or type #[Detail name]# in its place.", "Add the marked file here."]
            );
        }

        // Something was imported, but no question, condition or repeat came of it; clauses and
        // findings alone do not count as marked places.
        if (counts.Questions + counts.Conditions + counts.Repeats == 0)
        {
            return converted(
                "rebuild",
                "Create read it, but nothing in it marks where its details go: a person marks each place in Word.",
                ["Mark each place as a content control, or type #[Detail name]# in its place.", "Add the marked file here."]
            );
        }

        // Only nonzero counts are named. Example: 2 questions, 0 conditions and 1 repeat give two
        // phrases joined by "and".
        var listed = Listed(
            (counts.Questions, "question", "questions"),
            (counts.Conditions, "part shown on a rule", "parts shown on a rule"),
            (counts.Repeats, "repeated part", "repeated parts"));
        var carries = listed.Length == 0
            ? "Create reads it, but found nothing to carry"
            : $"Create carries {listed}";

        // WordMacros never takes the plain carry path: even with nothing left for a person, its
        // result is carryWithChecks.
        if (counts.ForPerson == 0 && format.Id != WordMacros)
        {
            return converted(
                "carry",
                $"{carries}.",
                []
            );
        }

        // The count of things for a person is ForPerson, that is, findings not carried plus
        // problems, worded by MigrationCensus.Count.
        return converted(
            "carryWithChecks",
            $"{carries}; {MigrationCensus.Count(counts.ForPerson, "thing is", "things are")} for a person to check or rebuild.",
            []
        );
    }

    /// <summary>
    /// Drops zero counts and joins the rest: none gives an empty string, one gives its phrase
    /// alone, and three give "A, B and C", with commas between all but the last two.
    /// </summary>
    private static string Listed(params (int count, string singular, string plural)[] counts)
    {
        var phrases = counts.Where(count => count.count > 0)
            .Select(count => MigrationCensus.Count(count.count, count.singular, count.plural))
            .ToList();
        return phrases.Count > 1
            ? $"{string.Join(", ", phrases[..^1])} and {phrases[^1]}"
            : string.Concat(phrases);
    }

    /// <summary>
    /// Labels is indexed directly and throws for a missing key, so every identifier passed here
    /// needs an entry there. Confidence is clamped to 0..1 and rounded to two places, so 1.2
    /// becomes 1.
    /// </summary>
    private static DetectedFormat Format(string id, double confidence, params string[] evidence) => new(
        id,
        Labels[id],
        Math.Round(Math.Clamp(confidence, 0, 1), 2),
        evidence
    );

    /// <summary>
    /// Latin1 maps each byte to a char of the same value, so the magic is compared byte for byte; a
    /// file shorter than the magic never matches.
    /// </summary>
    private static bool Starts(byte[] bytes, string magic) =>
        bytes.Length >= magic.Length && Encoding.Latin1.GetString(bytes, 0, magic.Length) == magic;

    /// <summary>
    /// Yields HotDocsClassic first when chevrons are found, then Rtf at 0.6 every time, so plain
    /// RTF can still be offered as a runner-up.
    /// </summary>
    private static IEnumerable<DetectedFormat> RtfFile(byte[] bytes, string fileName, IReadOnlyCollection<string> beside)
    {
        // Word writes guillemets in RTF as hex escapes or as \uc1 unicode
        // fallbacks: they have to be read before the tag is taken out.
        var text = Encoding.Latin1.GetString(bytes)
            .Replace("\\'ab", "«").Replace("\\'bb", "»")
            .Replace("\\u171?", "«").Replace("\\u187?", "»");
        // The regex removes control words, each with any numeric parameter and one trailing space,
        // and every brace. A field broken up by formatting then reads as one chevron pair: {\b
        // «Client Name»} becomes «Client Name».
        var chevrons = HotDocsGrammar.Chevrons().Count(Regex.Replace(text, @"\\[a-z]+-?\d* ?|[{}]", string.Empty));
        var component = HotDocsComponents.NamesBeside(fileName).FirstOrDefault(name => beside.Contains(name, StringComparer.OrdinalIgnoreCase));
        // A component beside it raises the confidence from 0.8 to 0.95; both outrank the Rtf
        // candidate's 0.6.
        if (chevrons > 0)
        {
            yield return Format(
                HotDocsClassic,
                component is null ? 0.8 : 0.95,
                [$"{MigrationCensus.Count(chevrons, "field", "fields")} typed between « and »",
                 .. (component is null ? Array.Empty<string>() : [$"a HotDocs component file beside it ({component})"]),
                 "saved as Rich Text, which Create reads once Word saves it as a Word file"]
            );
        }

        yield return Format(Rtf, 0.6, "a Rich Text file");
    }

    private static string Decoded(byte[] bytes)
    {
        // The second constructor argument makes UTF-8 throw on any invalid sequence. Latin1 then
        // decodes every byte, so this method itself never fails.
        try { return new UTF8Encoding(false, true).GetString(bytes); }
        catch (DecoderFallbackException) { return Encoding.Latin1.GetString(bytes); }
    }

    /// <summary>
    /// Whether these bytes are HotDocs's own answers for an interview - the
    /// AnswerSet root element.
    /// </summary>
    internal static bool IsHotDocsAnswerSet(byte[] bytes)
    {
        // Reads only as far as the first element: MoveToContent skips the declaration, whitespace
        // and comments, and nothing after that element is parsed. DTDs are refused and no resolver
        // is set, so no external entity is fetched; an XmlException gives false.
        try
        {
            using var stream = new MemoryStream(bytes, writable: false);
            var settings = new System.Xml.XmlReaderSettings { DtdProcessing = System.Xml.DtdProcessing.Prohibit, XmlResolver = null };
            using var reader = System.Xml.XmlReader.Create(stream, settings);
            return reader.MoveToContent() == System.Xml.XmlNodeType.Element && reader.LocalName == "AnswerSet";
        }
        catch (System.Xml.XmlException)
        {
            return false;
        }
    }

    /// <summary>
    /// What an answer file is for one matter, by its shape rather than its
    /// extension.
    /// </summary>
    private static string? Answers(byte[] bytes)
    {
        // Unlike IsHotDocsAnswerSet, this loads the whole document, so a file whose root looks
        // right but is malformed further on gives null.
        System.Xml.Linq.XElement? root;
        try
        {
            using var stream = new MemoryStream(bytes, false);
            var settings = new System.Xml.XmlReaderSettings { DtdProcessing = System.Xml.DtdProcessing.Prohibit, XmlResolver = null };
            using var reader = System.Xml.XmlReader.Create(stream, settings);
            root = System.Xml.Linq.XDocument.Load(reader).Root;
        }
        catch (System.Xml.XmlException)
        {
            return null;
        }

        // An AnswerSet root counts its direct Answer children. A Session root counts Variable
        // children, but only when its namespace contains "dealbuilder" in any case. Any other root
        // gives null, which lets Detect's chain move on.
        return root!.Name.LocalName switch
        {
            "AnswerSet" => $"HotDocs answers for one matter ({MigrationCensus.Count(root.Elements().Count(element => element.Name.LocalName == "Answer"), "answer", "answers")}), not a template",
            "Session" when root.Name.NamespaceName.Contains("dealbuilder", StringComparison.OrdinalIgnoreCase) =>
                $"Contract Express answers for one matter ({MigrationCensus.Count(root.Elements().Count(element => element.Name.LocalName == "Variable"), "answer", "answers")}), not a template",
            _ => null,
        };
    }

    // A zip of files, counted by those with content; a damaged zip names nothing.
    private static IEnumerable<DetectedFormat> Zip(byte[] bytes)
    {
        // A yield return cannot sit inside a try that has a catch, so the count is taken inside
        // the try and yielded after it. Entries of zero length, such as folder entries, are left
        // out of the count.
        int files;
        try
        {
            using var archive = new System.IO.Compression.ZipArchive(new MemoryStream(bytes, writable: false), System.IO.Compression.ZipArchiveMode.Read);
            files = archive.Entries.Count(entry => entry.Length > 0);
        }
        catch (InvalidDataException)
        {
            yield break;
        }

        yield return Format(Zipped, 0.95, $"a zip of {MigrationCensus.Count(files, "file", "files")}");
    }

    // A HotDocs package: a zip of Word templates and component files, counted.
    private static IEnumerable<DetectedFormat> Package(byte[] bytes)
    {
        // Names are collected in the try and counted after it: .docx entries as Word templates,
        // and .cmp or .hvc entries as component files, ignoring case.
        List<string> names;
        try
        {
            using var archive = new System.IO.Compression.ZipArchive(new MemoryStream(bytes, writable: false), System.IO.Compression.ZipArchiveMode.Read);
            names = archive.Entries.Select(entry => entry.FullName).ToList();
        }
        catch (InvalidDataException)
        {
            // A damaged package yields no candidate, so Detect names it Unreadable at 0.6.
            yield break;
        }

        yield return Format(
            HotDocsAuthor,
            0.95,
            "a HotDocs Author package",
            $"{MigrationCensus.Count(names.Count(name => name.EndsWith(".docx", StringComparison.OrdinalIgnoreCase)), "Word template", "Word templates")} and {MigrationCensus.Count(names.Count(name => name.EndsWith(".cmp", StringComparison.OrdinalIgnoreCase) || name.EndsWith(".hvc", StringComparison.OrdinalIgnoreCase)), "component file", "component files")} in it"
        );
    }

    private static IEnumerable<DetectedFormat> Word(
        string fileName, byte[] bytes, IReadOnlyCollection<string> beside,
        Func<string, byte[]?> read,
        IReadOnlyList<PlaceholderMarks>? marks)
    {
        WordprocessingDocument document;
        try
        {
            // WordFile.Settings decides how the package opens. Only an IOException, or an error
            // WordFile.Unreadable accepts, becomes an Unreadable candidate; any other exception
            // reaches the caller.
            document = WordprocessingDocument.Open(new MemoryStream(bytes, writable: false), false, WordFile.Settings);
        }
        catch (Exception error) when (error is IOException || WordFile.Unreadable(error))
        {
            return [Format(Unreadable, 0.7, "a damaged Word file: open it in Word, save it again, and add the saved file")];
        }

        using (document)
        {
            // The collection expression runs the lazy iterator to its end while the document is
            // still open. Returning the iterator itself would read the document after the using
            // block had disposed it.
            return document.MainDocumentPart?.Document?.Body is null
                ? [Format(Unreadable, 0.7, "a Word file with no text")]
                : [.. Word(document, fileName, beside, read, marks)];
        }
    }

    // Every format a Word file could be, each test in turn: Detect ranks them.
    private static IEnumerable<DetectedFormat> Word(
        WordprocessingDocument document, string fileName,
        IReadOnlyCollection<string> beside, Func<string, byte[]?> read, IReadOnlyList<PlaceholderMarks>? marks)
    {
        // Stories, paragraphs and their texts are computed once and reused by every test below.
        var stories = TemplateSlots.Stories(document).ToList();
        var paragraphs = stories.SelectMany(story => story.Descendants<Paragraph>()).ToList();
        var texts = paragraphs.Select(ParagraphRuns.TextOf).ToList();

        // What each grammar reads of the document - the same call its
        // importer makes - so how many constructs each can see can be
        // compared before either reads anything.
        IReadOnlyList<MarkupToken> Tokens(MarkupGrammar grammar)
        {
            var found = new List<MarkupToken>();
            // Each paragraph's text is matched on its own, so a tag that spans two paragraphs is
            // not found.
            found.AddRange(texts.SelectMany(text => grammar.Tags.Matches(text).Select(grammar.Read)));
            return [.. found];
        }

        var hotdocs = Tokens(new HotDocsGrammar());
        var xpressDox = Tokens(new XpressDoxGrammar());
        var component = HotDocsComponents.NamesBeside(fileName).FirstOrDefault(name => beside.Contains(name, StringComparer.OrdinalIgnoreCase));

        if (hotdocs.Count > 0 || component is not null)
        {
            // Named tokens are those of any kind but Field or Other, such as the rules and repeats
            // a grammar reads.
            var hotdocsNamed = hotdocs.Count(token => token.Kind is not (MarkupKind.Field or MarkupKind.Other));
            var xpressDoxNamed = xpressDox.Count(token => token.Kind is not (MarkupKind.Field or MarkupKind.Other));
            // namedSet counts fields whose names HotDocsGrammar.Named recognises; spacedNames
            // counts fields with a space in the name, the weaker sign.
            var namedSet = hotdocs.Count(token => token.Kind == MarkupKind.Field && new HotDocsGrammar().Named(token.Name) is not null);
            var spacedNames = hotdocs.Count(token => token.Kind == MarkupKind.Field && token.Name.Contains(' '));
            var chevronFields = hotdocs.Count(token => token.Kind == MarkupKind.Field);
            // The first test that holds sets the confidence: a component beside the file gives
            // 0.98, any HotDocs rule or repeat 0.92, a recognised name 0.85, a spaced name 0.65,
            // and otherwise 0.55.
            var confidence = component is not null ? 0.98
                : hotdocsNamed > 0 ? 0.92
                : namedSet > 0 ? 0.85
                : spacedNames > 0 ? 0.65
                : 0.55;
            // HotDocs and XpressDox both type fields between « and »: what
            // only one of them reads decides, and both are offered when
            // nothing does.
            if (confidence > 0.55 || xpressDoxNamed == 0)
            {
                // At the bare 0.55, HotDocsClassic is offered only when XpressDox read no rule or
                // repeat either.
                yield return Format(
                    HotDocsClassic,
                    confidence,
                    [.. (chevronFields > 0 ? [$"{MigrationCensus.Count(chevronFields, "field", "fields")} typed between « and »"] : Array.Empty<string>()),
                     .. Clues(hotdocs, MarkupKind.If, MarkupKind.Repeat),
                     .. (namedSet > 0 ? ["variables named the HotDocs way (Client Name TE, Start Date DA)"] : Array.Empty<string>()),
                     .. (component is not null ? [$"a HotDocs component file beside it ({component})"] : Array.Empty<string>())]);
            }

            // XpressDox is offered when it read a rule or repeat, or when nothing beyond chevrons
            // points to HotDocs. Example: spaced fields alone give HotDocsClassic 0.65 and
            // XpressDox 0.5; plain fields alone give 0.55 and 0.58, so XpressDox ranks first.
            if (xpressDoxNamed > 0 || (component is null && hotdocsNamed == 0 && namedSet == 0))
            {
                yield return Format(
                    XpressDox,
                    xpressDoxNamed > 0 ? 0.93 : spacedNames > 0 ? 0.5 : 0.58,
                    [$"{MigrationCensus.Count(xpressDox.Count(token => token.Kind == MarkupKind.Field), "field", "fields")} typed between « and »",
                     .. Clues(xpressDox, MarkupKind.If, MarkupKind.Repeat)]
                );
            }
        }

        var ghostFill = Tokens(new GhostFillGrammar());
        // At least two tokens of any kind are needed, but the evidence counts only Field tokens.
        if (ghostFill.Count >= 2)
        {
            yield return Format(GhostFill, 0.9, $"{MigrationCensus.Count(ghostFill.Count(token => token.Kind == MarkupKind.Field), "field", "fields")} typed between %[ and ]");
        }

        var jinja = Tokens(new JinjaGrammar());
        // Tokens of kind Other alone do not count as docassemble or Jinja markup.
        if (jinja.Any(token => token.Kind != MarkupKind.Other))
        {
            // read is called on each YAML name beside the file until one decodes, as UTF-8, to
            // text mentioning this file's name, ignoring case; a null read skips that name. A
            // match makes it Docassemble at 0.97 instead of Jinja at 0.88.
            var questions = beside.FirstOrDefault(name =>
                (name.EndsWith(".yml", StringComparison.OrdinalIgnoreCase) || name.EndsWith(".yaml", StringComparison.OrdinalIgnoreCase))
                && read(name) is { } yaml
                && Encoding.UTF8.GetString(yaml).Contains(fileName, StringComparison.OrdinalIgnoreCase));
            yield return Format(
                questions is null ? Jinja : Docassemble,
                questions is null ? 0.88 : 0.97,
                [$"{MigrationCensus.Count(jinja.Count(token => token.Kind == MarkupKind.Field), "field", "fields")} typed between {{{{ and }}}}",
                 .. Clues(jinja, MarkupKind.If, MarkupKind.Repeat),
                 .. (questions is null ? Array.Empty<string>() : [$"a docassemble interview beside it ({questions}) makes it"])]
            );
        }

        var knacklyTokens = Tokens(new KnacklyGrammar());
        if (knacklyTokens.Any(token => token.Kind != MarkupKind.Other))
        {
            yield return Format(
                Knackly,
                0.92,
                [$"{MigrationCensus.Count(knacklyTokens.Count(token => token.Kind == MarkupKind.Field), "field", "fields")} typed between {{[ and ]}}",
                 .. Clues(knacklyTokens, MarkupKind.If, MarkupKind.Repeat)]
            );
        }

        var actionstep = Tokens(new ActionstepGrammar());
        // Instructions are gathered once because the Actionstep evidence, the mail merge test and
        // the Word field kinds all use them; printed counts those that start with MERGEFIELD,
        // ignoring case.
        var instructions = Instructions(document).ToList();
        var printed = instructions.Count(code => code.StartsWith("MERGEFIELD", StringComparison.OrdinalIgnoreCase));
        if (actionstep.Any(token => token.Kind != MarkupKind.Other))
        {
            yield return Format(
                Actionstep,
                0.93,
                [.. Clues(actionstep, MarkupKind.If, MarkupKind.Repeat),
                 .. (printed > 0 ? [$"{MigrationCensus.Count(printed, "merge field prints", "merge fields print")} the matter's details"] : Array.Empty<string>())]
            );
        }

        // Counts every [[if:, [[else and [[end if across all paragraph texts.
        var exariRules = texts.Sum(text => ExariRule().Count(text));
        if (exariRules > 0)
        {
            yield return Format(
                Exari,
                0.7,
                $"{MigrationCensus.Count(exariRules, "rule is", "rules are")} typed between [[ and ]], such as [[if: …]]",
                "how Exari marks templates in Word is not published, so this is a likely match, not a sure one"
            );
        }

        // The two counts are added: content controls whose tag starts with "condition:", ignoring
        // case, and paragraphs whose trimmed text starts with "[If]", matched with its case.
        var clioRules = stories.Sum(story => story.Descendants<SdtElement>().Count(sdt => sdt.SdtProperties?.GetFirstChild<Tag>()?.Val?.Value?.StartsWith("condition:", StringComparison.OrdinalIgnoreCase) ?? false))
            + texts.Count(text => text.TrimStart().StartsWith("[If]", StringComparison.Ordinal));
        if (clioRules > 0)
        {
            yield return Format(
                ClioDraft,
                0.85,
                $"{MigrationCensus.Count(clioRules, "condition is", "conditions are")} marked [If] … [End] the way Clio Draft's Template Builder marks them",
                "how Clio Draft stores its fields is not published: Create reads them as content controls"
            );
        }

        // A superscript name straight after an opening square bracket, or
        // names typed in braces, are read as Contract Express's marks.
        var superscriptSpans = paragraphs.Sum(SuperscriptSpans);
        // Braced names alone need at least three and then give only 0.55, while a single
        // superscript span gives 0.88.
        var braced = texts.Sum(text => Braced().Count(text));
        if (superscriptSpans > 0 || braced >= 3)
        {
            yield return Format(
                ContractExpress,
                superscriptSpans > 0 ? 0.88 : 0.55,
                [.. (superscriptSpans > 0 ? [$"{MigrationCensus.Count(superscriptSpans, "passage in [ ] is", "passages in [ ] are")} ruled by a superscript name after it"] : Array.Empty<string>()),
                 .. (braced > 0 ? [$"{MigrationCensus.Count(braced, "field", "fields")} typed between {{ and }}"] : Array.Empty<string>())]
            );
        }

        var vba = VbaProject.Of(document);
        // A status of None means no candidate. Every other status gives WordMacros at 0.9, with
        // the status worded into the evidence.
        if (vba.Status != VbaStatus.None)
        {
            var found = VbaPatterns.Find(vba);
            var caveat = vba.Status switch
            {
                VbaStatus.Locked => "locked with a password",
                VbaStatus.NoSource => "with no source kept",
                VbaStatus.Unreadable => "that could not be read",
                _ => "that Create reads without running",
            };
            var macroClue = $"macros (VBA) {caveat}";
            yield return Format(
                WordMacros,
                0.9,
                [macroClue,
                 .. (found.Findings.Count > 0 ? [MigrationCensus.Count(found.Findings.Count, "thing they do", "things they do") ?? ""] : Array.Empty<string>())]
            );
        }

        // The null-forgiving operator relies on Word(bytes), which enumerates this only when
        // MainDocumentPart has a body. A MailMerge element in the settings part marks a mail merge
        // outright.
        var mailMerge = document.MainDocumentPart!.DocumentSettingsPart?.Settings?.GetFirstChild<MailMerge>() is not null;
        var (fields, conditionalFields) = WordFieldImporter.Count(document);
        // Without that element, merge fields must make up at least half of the fields
        // WordFieldImporter.Count reports. Example: 3 MERGEFIELDs among 5 fields give 6 >= 5, a
        // mail merge at 0.75; among 7 fields they do not.
        if (mailMerge || (printed > 0 && printed * 2 >= fields))
        {
            yield return Format(
                MailMerge,
                mailMerge ? 0.9 : 0.75,
                [.. (printed > 0 ? [MigrationCensus.Count(printed, "merge field", "merge fields") ?? ""] : Array.Empty<string>()),
                 .. (mailMerge ? ["set up as a mail merge, with a list of names and addresses"] : Array.Empty<string>())]
            );
        }

        if (fields + conditionalFields > 0)
        {
            // Each instruction's first word is upper-cased and kept only if it is one of the
            // listed field types; each type is kept once, in the order first seen.
            var kinds = instructions.Select(code => code.Split(' ', 2)[0].ToUpperInvariant())
                .Where(kind => kind is "DOCVARIABLE" or "DOCPROPERTY" or "MACROBUTTON" or "FILLIN" or "ASK" or "REF" or "SET" or "IF" or "MERGEFIELD" or "FORMTEXT" or "FORMCHECKBOX" or "FORMDROPDOWN")
                .Distinct().ToList();
            yield return Format(
                WordFields,
                0.78,
                [$"{MigrationCensus.Count(fields, "Word field prints or asks", "Word fields print or ask")} for a value{(kinds.Count > 0 ? $" ({string.Join(", ", kinds)})" : string.Empty)}",
                 .. (conditionalFields > 0 ? [MigrationCensus.Count(conditionalFields, "field of logic (IF and its kin)", "fields of logic (IF and their kin)") ?? ""] : Array.Empty<string>())]
            );
        }

        // AutoText saved in the glossary part makes a clause bank, most
        // surely when the file is a .dotx or holds no text of its own.
        var autoTextParts = document.MainDocumentPart.GlossaryDocumentPart?.GlossaryDocument?.Descendants<DocPart>().Count() ?? 0;
        if (autoTextParts > 0)
        {
            // Either a name not ending in .dotx with some non-blank text gives 0.6, or else 0.9. A
            // document with no paragraphs at all counts as all blank.
            yield return Format(
                ClauseBank,
                !Path.GetExtension(fileName).Equals(".dotx", StringComparison.OrdinalIgnoreCase) && !texts.All(string.IsNullOrWhiteSpace) ? 0.6 : 0.9,
                [$"{MigrationCensus.Count(autoTextParts, "building block (AutoText)", "building blocks (AutoText)")} saved in it"]);
        }

        // A content control counts once if it has a non-empty tag or alias; unnamed controls are
        // left out.
        var controls = stories.Sum(story => story.Descendants<SdtElement>().Count(sdt =>
            !string.IsNullOrEmpty(sdt.SdtProperties?.GetFirstChild<Tag>()?.Val?.Value)
            || !string.IsNullOrEmpty(sdt.SdtProperties?.GetFirstChild<SdtAlias>()?.Val?.Value)));
        if (controls > 0)
        {
            yield return Format(ContentControls, 0.8, MigrationCensus.Count(controls, "named content control", "named content controls") ?? "");
        }

        var typed = PlaceholderImporter.CountMarkers(document, marks);
        if (typed > 0)
        {
            // When marks is null, the evidence names the pairs in
            // DraftingAids.Default.Placeholders; CountMarkers above is given marks as passed.
            yield return Format(TypedMarkers, 0.88, $"{MigrationCensus.Count(typed, "place", "places")} typed between {string.Join(" or ", (marks ?? DraftingAids.Default.Placeholders).Select(mark => $"{mark.Open} and {mark.Close}"))}");
        }

        // BookmarkImporter.IsPlace decides which bookmark starts count as places.
        var bookmarks = stories.Sum(story => story.Descendants<BookmarkStart>().Count(start => BookmarkImporter.IsPlace(start, story)));
        if (bookmarks > 0)
        {
            // More worded bookmarks than Word fields gives 0.79; otherwise two or more bookmarks
            // give 0.7 and one gives 0.5.
            yield return Format(Bookmarks, LayeredImport.WordedBookmarks(document) > fields ? 0.79 : bookmarks >= 2 ? 0.7 : 0.5, MigrationCensus.Count(bookmarks, "named bookmark", "named bookmarks") ?? "");
        }

        // Square brackets left once superscript-ruled passages and GhostFill
        // fields are taken off.
        var bracketed = texts.Sum(text => Bracketed().Count(text)) - superscriptSpans - ghostFill.Count;
        // The subtraction can go below zero; only two or more remaining count. Example: 12 bracket
        // matches, 1 superscript span and 3 GhostFill tokens leave 8, which gives 0.65.
        if (bracketed >= 2)
        {
            yield return Format(
                SquareBrackets,
                bracketed >= 10 ? 0.8 : bracketed >= 4 ? 0.65 : 0.55,
                [$"{MigrationCensus.Count(bracketed, "blank", "blanks")} typed in [square brackets]"]);
        }

        // A run counts when it has a highlight colour other than None and some non-blank text;
        // lines counts matches of the Blank regex in the paragraph texts.
        var highlighted = paragraphs.Sum(paragraph => ParagraphRuns.Typed(paragraph).Count(run =>
            run.RunProperties?.Highlight?.Val is { } colour && colour.Value != HighlightColorValues.None && ParagraphRuns.TextOf(run).Trim().Length > 0));
        var lines = texts.Sum(text => Blank().Count(text));
        // The two kinds are pooled, so one highlighted passage and one line together reach the
        // threshold.
        if (highlighted + lines >= 2)
        {
            yield return Format(
                HighlightedBlanks,
                0.6,
                [.. (highlighted > 0 ? [MigrationCensus.Count(highlighted, "highlighted passage", "highlighted passages") ?? ""] : Array.Empty<string>()),
                 .. (lines > 0 ? [$"{MigrationCensus.Count(lines, "line to write on", "lines to write on")} (____)"] : Array.Empty<string>())]);
        }

        // Always yielded, so every readable Word file has a candidate; at 0.3 it ranks below every
        // other candidate these tests make.
        yield return Format(Plain, 0.3, "nothing in it marks a place to fill");
    }

    /// <summary>The rules and repeats a grammar found, each with its first as an example.</summary>
    private static IEnumerable<string> Clues(IReadOnlyList<MarkupToken> tokens, params MarkupKind[] kinds)
    {
        // Kinds are reported in the order passed, which is If then Repeat at every call here. A
        // first example longer than 40 characters is cut to 37 plus an ellipsis, so 41 characters
        // become 38.
        foreach (var kind in kinds)
        {
            var found = tokens.Where(token => token.Kind == kind).ToList();
            if (found.Count > 0)
            {
                var shown = found[0].Text.Length <= 40 ? found[0].Text : found[0].Text[..37] + "…";
                yield return kind == MarkupKind.If
                    ? $"{MigrationCensus.Count(found.Count, "rule decides", "rules decide")} what is included, such as {shown}"
                    : $"{MigrationCensus.Count(found.Count, "part repeats", "parts repeat")} for each item, such as {shown}";
            }
        }
    }

    /// <summary>
    /// The instructions of a document's fields: simple fields as written in
    /// their attribute, and complex fields joined from the pieces between
    /// their begin mark and their separate or end mark.
    /// </summary>
    internal static IEnumerable<string> Instructions(WordprocessingDocument document)
    {
        // A story's simple fields are all yielded before its complex fields, so the order is not
        // document order.
        foreach (var story in TemplateSlots.Stories(document))
        {
            foreach (var simple in story.Descendants<SimpleField>())
            {
                // A simple field with no instruction attribute yields an empty string instead of
                // being skipped.
                yield return simple.Instruction?.Value?.Trim() ?? string.Empty;
            }

            foreach (var paragraph in story.Descendants<Paragraph>())
            {
                // The collected code and the nesting depth start afresh in each paragraph.
                var code = new StringBuilder();
                var depth = 0;
                foreach (var run in paragraph.Descendants<Run>())
                {
                    foreach (var child in run.ChildElements)
                    {
                        if (child is FieldChar marker && marker.FieldCharType is { } type)
                        {
                            // Only the outermost begin clears the code. A nested begin just raises
                            // the depth, and its field code is skipped, because text is appended
                            // only at depth 1.
                            if (type.Value == FieldCharValues.Begin && depth++ == 0)
                            {
                                code.Clear();
                            }
                            else if (type.Value == FieldCharValues.Separate && depth == 1 && code.Length > 0)
                            {
                                // A separate mark at depth 1 ends the outer instruction, and the
                                // end mark that follows finds the code empty and yields nothing
                                // more.
                                yield return code.ToString().Trim();
                                code.Clear();
                            }
                            else if (type.Value == FieldCharValues.End && depth > 0 && --depth == 0 && code.Length > 0)
                            {
                                // A field with no separate mark yields at its end. Example: an IF
                                // holding a nested MERGEFIELD yields only the IF text written at
                                // depth 1.
                                yield return code.ToString().Trim();
                                code.Clear();
                            }
                        }
                        else if (child is FieldCode text && depth == 1)
                        {
                            code.Append(text.Text);
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// How many runs in a paragraph are a superscript name of more than one
    /// character, starting with a letter, straight after a run that ends
    /// with an opening square bracket.
    /// </summary>
    internal static int SuperscriptSpans(Paragraph paragraph)
    {
        var runs = ParagraphRuns.Typed(paragraph);
        var spans = 0;
        // The loop starts at 1 because each superscript run is checked against the run before it.
        // Example: a run "see [" followed by a superscript "Clause" counts one, while a
        // superscript "A" does not, being one character.
        for (var index = 1; index < runs.Count; index++)
        {
            var position = runs[index].RunProperties?.VerticalTextAlignment?.Val?.Value;
            if (position == VerticalPositionValues.Superscript)
            {
                var text = ParagraphRuns.TextOf(runs[index]).Trim();
                if (text is { Length: > 1 }
                    && char.IsLetter(text[0])
                    && ParagraphRuns.TextOf(runs[index - 1]).EndsWith('['))
                {
                    spans++;
                }
            }
        }

        return spans;
    }
}
