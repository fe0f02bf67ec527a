using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Lornetec.HttpListener.Create.Configuration;
using Lornetec.HttpListener.Create.Extensibility;

namespace Lornetec.HttpListener.Create.Services;

/// <summary>
/// Reads what VBA does and reports it as work to hand over. Never runs the
/// macros: each statement that matters becomes a finding, and the form
/// controls and prompts the macros read become questions.
/// </summary>
public static partial class VbaPatterns
{
    // One statement is this much text. A line far longer than one is rare and
    // is skipped rather than tied up in pattern matching.
    const int MaxStatement = 1000;
    /// <summary>
    /// The length includes the ellipsis Excerpt adds.
    /// </summary>
    const int MaxExcerpt = 120;

    // Every expression the reader reasons about is a macro line or a slice of
    // one, so a regex that cannot decide in a quarter of a second is the mark
    // of one it had no business with.
    const int Timeout = 250;

    [GeneratedRegex("^(?:(?:Public|Private|Friend|Static)\\s+)*(?:Sub|Function)\\s+(\\w+)", RegexOptions.IgnoreCase, Timeout)]
    private static partial Regex ProcedureStart();

    [GeneratedRegex("\\bApplication\\.Run\\s*\\(?\\s*\"(?<name>\\w+)\"", RegexOptions.IgnoreCase, Timeout)]
    private static partial Regex RunOwn();

    [GeneratedRegex("^End\\s+(?:Sub|Function)\\b", RegexOptions.IgnoreCase, Timeout)]
    private static partial Regex ProcedureEnd();

    [GeneratedRegex("^If\\s+(.+?)\\s+Then$", RegexOptions.IgnoreCase, Timeout)]
    private static partial Regex BlockIf();

    /// <summary>
    /// `If x Then y Else z` gives the test, the Then part and the Else part, split at the first "
    /// Else ".
    /// </summary>
    [GeneratedRegex("^If\\s+(.+?)\\s+Then\\s+(.+?)(?:\\s+Else\\s+(.+))?$", RegexOptions.IgnoreCase, Timeout)]
    private static partial Regex LineIf();

    [GeneratedRegex("^ElseIf\\s+(.+?)\\s+Then$", RegexOptions.IgnoreCase, Timeout)]
    private static partial Regex ElseIf();

    [GeneratedRegex("^Else$", RegexOptions.IgnoreCase, Timeout)]
    private static partial Regex ElseLine();

    [GeneratedRegex("^End\\s+If$", RegexOptions.IgnoreCase, Timeout)]
    private static partial Regex EndIf();

    [GeneratedRegex("^Select\\s+Case\\s+(.+)$", RegexOptions.IgnoreCase, Timeout)]
    private static partial Regex SelectCase();

    [GeneratedRegex("^Case\\s+Else$", RegexOptions.IgnoreCase, Timeout)]
    private static partial Regex CaseElse();

    [GeneratedRegex("^Case\\s+(.+)$", RegexOptions.IgnoreCase, Timeout)]
    private static partial Regex CaseLine();

    [GeneratedRegex("^End\\s+Select$", RegexOptions.IgnoreCase, Timeout)]
    private static partial Regex EndSelect();

    /// <summary>
    /// The word boundary keeps DoEvents and Forecast from counting as loops.
    /// </summary>
    [GeneratedRegex("^(?:For\\b|Do\\b|While\\b)", RegexOptions.IgnoreCase, Timeout)]
    private static partial Regex LoopStart();

    [GeneratedRegex("^(?:Next\\b|Loop\\b|Wend\\b)", RegexOptions.IgnoreCase, Timeout)]
    private static partial Regex LoopEnd();

    [GeneratedRegex("\\.Variables\\s*\\(\\s*\"([^\"]+)\"\\s*\\)(?:\\.Value)?\\s*=\\s*(.+)$", RegexOptions.IgnoreCase, Timeout)]
    private static partial Regex VariableSet();

    [GeneratedRegex("\\.Variables\\.Add\\s*\\(?\\s*(?:Name\\s*:=\\s*)?\"([^\"]+)\"\\s*,\\s*(?:Value\\s*:=\\s*)?(.+?)\\)?$", RegexOptions.IgnoreCase, Timeout)]
    private static partial Regex VariableAdd();

    [GeneratedRegex("^(?:\\w+\\.)*Variables\\s*\\(\\s*\"([^\"]+)\"\\s*\\)(?:\\.Value)?$", RegexOptions.IgnoreCase, Timeout)]
    private static partial Regex VariableRead();

    // The properties the document was saved with, which are often filled from
    // the same form the text comes from.
    [GeneratedRegex("CustomDocumentProperties\\s*\\(\\s*\"([^\"]+)\"\\s*\\)(?:\\.Value)?\\s*=\\s*(.+)$", RegexOptions.IgnoreCase, Timeout)]
    private static partial Regex PropertySet();

    [GeneratedRegex("CustomDocumentProperties\\.Add\\s*\\(?\\s*Name\\s*:=\\s*\"([^\"]+)\".*?Value\\s*:=\\s*(.+?)\\)?$", RegexOptions.IgnoreCase, Timeout)]
    private static partial Regex PropertyAdd();

    [GeneratedRegex("^\\s*\\w+\\s*:=", RegexOptions.None, Timeout)]
    private static partial Regex NamedArgument();

    [GeneratedRegex("Bookmarks\\s*\\(\\s*\"([^\"]+)\"\\s*\\)\\.Range\\.(?:Text\\s*=\\s*(.+)|(?:InsertAfter|InsertBefore)\\s*\\(?\\s*(?:Text\\s*:=\\s*)?(.+?)\\)?)$", RegexOptions.IgnoreCase, Timeout)]
    private static partial Regex BookmarkFill();

    [GeneratedRegex("Bookmarks\\s*\\(\\s*\"([^\"]+)\"\\s*\\)\\.Range\\.(?:Delete\\b|Text\\s*=\\s*\"\"\\s*$)", RegexOptions.IgnoreCase, Timeout)]
    private static partial Regex BookmarkDelete();

    [GeneratedRegex("GoTo\\s*\\(?\\s*What\\s*:=\\s*wdGoToBookmark\\s*,\\s*Name\\s*:=\\s*\"([^\"]+)\"", RegexOptions.IgnoreCase, Timeout)]
    private static partial Regex GoToBookmark();

    [GeneratedRegex("^(?:Selection)?\\.TypeText\\s*\\(?\\s*(?:Text\\s*:=\\s*)?(.+?)\\)?$", RegexOptions.IgnoreCase, Timeout)]
    private static partial Regex TypeText();

    /// <summary>
    /// Frame1, fra2 and frame are generic names; fraPayment is not.
    /// </summary>
    [GeneratedRegex("^(?:frame|fra)\\d*$", RegexOptions.IgnoreCase, Timeout)]
    private static partial Regex GenericFrame();

    // Find and Replace is how a staged template is filled: the words go in where
    // a Find looks for a token.
    [GeneratedRegex("^(?:[\\w.()\"]*)?\\.Replacement\\.Text\\s*=\\s*(.+)$", RegexOptions.IgnoreCase, Timeout)]
    private static partial Regex Replacement();

    // Classic Word form fields from the Developer tab: FormFields(...).Result
    // holds what the person typed.
    [GeneratedRegex("FormFields\\s*\\(\\s*\"([^\"]+)\"\\s*\\)\\.Result\\s*=", RegexOptions.IgnoreCase, Timeout)]
    private static partial Regex FormFieldFill();

    // AutoText and building blocks are the firm's library of pasted texts: a
    // glossary entry inserted on a rule is the same job as a clause.
    [GeneratedRegex("AutoTextEntries\\s*\\(\\s*\"([^\"]+)\"\\s*\\)\\.Insert|BuildingBlockEntries\\s*\\(\\s*\"([^\"]+)\"|BuildingBlocks\\s*\\(\\s*\"([^\"]+)\"\\s*\\)\\.Insert", RegexOptions.IgnoreCase, Timeout)]
    private static partial Regex AutoTextInsert();

    [GeneratedRegex("\\bInsertFile\\b", RegexOptions.IgnoreCase, Timeout)]
    private static partial Regex InsertFile();

    /// <summary>
    /// A doubled quote inside a string stays part of it.
    /// </summary>
    [GeneratedRegex("\"(?:[^\"]|\"\")*\"", RegexOptions.None, Timeout)]
    private static partial Regex Quoted();

    [GeneratedRegex("^(\\w+)\\s*=\\s*InputBox\\s*\\(\\s*(?:Prompt\\s*:=\\s*)?\"([^\"]*)\"", RegexOptions.IgnoreCase, Timeout)]
    private static partial Regex InputBoxAssign();

    [GeneratedRegex("^(?:Set\\s+)?(?:Let\\s+)?(\\w+)\\s*=\\s*(.+)$", RegexOptions.IgnoreCase, Timeout)]
    private static partial Regex LocalAssign();

    [GeneratedRegex("^(?:(?:Me|\\w+)\\.)?(\\w+)\\.AddItem\\s*\\(?\\s*(?:pvargItem\\s*:=\\s*)?\"([^\"]*)\"", RegexOptions.IgnoreCase, Timeout)]
    private static partial Regex AddItem();

    [GeneratedRegex("^(?:(?:Me|\\w+)\\.)?(\\w+)\\.List\\s*=\\s*Array\\s*\\((.*)\\)$", RegexOptions.IgnoreCase, Timeout)]
    private static partial Regex ListArray();

    [GeneratedRegex("^(\\w+)\\.Show\\b", RegexOptions.IgnoreCase, Timeout)]
    private static partial Regex FormShow();

    /// <summary>
    /// Alternatives are tried in order, so cbo, cmb and cbx come before cb.
    /// </summary>
    [GeneratedRegex("^(txt|tb|cbo|cmb|cbx|lst|lb|chk|cb|opt|ob|tgl|dtp|dt)(?=[A-Z0-9_])", RegexOptions.None, Timeout)]
    private static partial Regex ControlPrefix();

    [GeneratedRegex("^(frm|form|uf)(?=[A-Z0-9_])", RegexOptions.None, Timeout)]
    private static partial Regex FormPrefix();

    [GeneratedRegex("^\"((?:[^\"]|\"\")*)\"$", RegexOptions.None, Timeout)]
    private static partial Regex Literal();

    [GeneratedRegex("^(?:Trim|LTrim|RTrim|CStr|UCase|LCase|StrConv|Format)\\$?\\s*\\((.+)\\)$", RegexOptions.IgnoreCase, Timeout)]
    private static partial Regex Wrapper();

    [GeneratedRegex("^Len\\s*\\((.+)\\)\\s*(=|<>|>|>=)\\s*0$", RegexOptions.IgnoreCase, Timeout)]
    private static partial Regex LengthTest();

    // A list's ListIndex is the row chosen on the form, and -1 when none is.
    [GeneratedRegex("^(.+?)\\.ListIndex\\s*(=|<>)\\s*(-?\\d+)$", RegexOptions.IgnoreCase, Timeout)]
    private static partial Regex ListIndexTest();

    [GeneratedRegex("\\bFormat\\$?\\s*\\([^,]+,\\s*\"[^\"]*(?:d|m|y)[^\"]*\"", RegexOptions.IgnoreCase, Timeout)]
    private static partial Regex DateFormat();

    /// <summary>
    /// Entry points name the grounds a macro runs on; everything else has to be
    /// run by something someone clicks or by another macro.
    /// </summary>
    private static readonly HashSet<string> EntryPoints = new(StringComparer.OrdinalIgnoreCase)
    {
        "AutoNew", "AutoOpen", "AutoExec", "AutoClose", "AutoExit", "Document_New", "Document_Open", "Document_Close"
    };

    /// <summary>
    /// Things a macro reaches outside the document for. Each rebuilds as a
    /// feature Create has instead: a fixed value, a question, a connector.
    /// </summary>
    private static readonly (Regex Pattern, string Reads, bool Raw)[] External =
    [
        (new Regex("\\b(?:Get)?PrivateProfileString\\b", RegexOptions.IgnoreCase, TimeSpan.FromMilliseconds(Timeout)), "reads an INI file", false),
        (new Regex("\\b(?:GetSetting|SaveSetting|GetAllSettings)\\b", RegexOptions.IgnoreCase, TimeSpan.FromMilliseconds(Timeout)), "reads or writes the registry", false),
        (new Regex("\\bADODB\\b|\\bDAO\\.|\\.OpenRecordset\\b|\\bSELECT\\s+.+\\s+FROM\\b", RegexOptions.IgnoreCase, TimeSpan.FromMilliseconds(Timeout)), "queries a database", true),
        (new Regex("\\b(?:CreateObject|GetObject)\\s*\\(", RegexOptions.IgnoreCase, TimeSpan.FromMilliseconds(Timeout)), "starts or reaches another program", false),
        (new Regex("^Declare\\s+|\\s+Declare\\s+(?:PtrSafe\\s+)?(?:Function|Sub)\\b", RegexOptions.IgnoreCase, TimeSpan.FromMilliseconds(Timeout)), "calls Windows directly", false),
        (new Regex("\\bShell\\s*[\\(\"\\s]", RegexOptions.IgnoreCase, TimeSpan.FromMilliseconds(Timeout)), "runs a program", false),
        (new Regex("^Open\\s+.+\\s+For\\s+(?:Input|Output|Append|Binary|Random)\\b|\\b(?:Kill|FileCopy|MkDir|RmDir)\\s", RegexOptions.IgnoreCase, TimeSpan.FromMilliseconds(Timeout)), "reads or writes files", false),
        (new Regex("\\bEnviron\\$?\\s*\\(", RegexOptions.IgnoreCase, TimeSpan.FromMilliseconds(Timeout)), "reads the computer's settings", false),
        (new Regex("\\b(?:Documents|Workbooks)\\.(?:Open|Add)\\b", RegexOptions.IgnoreCase, TimeSpan.FromMilliseconds(Timeout)), "opens another document", false),
        (new Regex("\\bApplication\\.Run\\b|\\bAddIns\\b", RegexOptions.IgnoreCase, TimeSpan.FromMilliseconds(Timeout)), "calls another template's macros", false)
    ];

    /// <summary>
    /// Reads a project: statements that fill the template each become a
    /// finding, a form control that drives one becomes a question, and
    /// <c>Conditions</c> says which bookmarks the macros delete and when.
    /// </summary>
    public static VbaReading Find(VbaProject project)
    {
        if (project.Modules.Count == 0)
        {
            return VbaReading.Empty;
        }

        // Statements is lazy; it is materialised once so both passes see the same statements.
        var statements = project.Modules
            .Select(module => (Module: module, Items: Statements(module).ToList()))
            .ToList();

        // Macros read the form's controls before the class has been seen, so
        // every statement is learned from first and only then read; the answers
        // are used whichever order they were written in.
        var reader = new Reader(project.Modules.Where(module => module.Kind == "form").Select(module => module.Name).ToHashSet(StringComparer.OrdinalIgnoreCase), project.Captions, project.Controls);

        // Every module is learned from before any is read. A control's field id learned in one
        // module is then known when another module reads it.
        foreach (var (_, items) in statements)
        {
            reader.Learn(items);
        }

        foreach (var (_, items) in statements)
        {
            reader.Read(items);
        }

        return reader.Result();
    }

    /// <summary>
    /// Macros are written a line at a time, with <c>_</c> carrying a statement
    /// onto the next line and a bare <c>:</c> letting several share one. Both
    /// are joined and split here, so a statement is read whole however the
    /// writer broke it up.
    /// </summary>
    private static IEnumerable<Statement> Statements(VbaModule module)
    {
        for (var i = 0; i < module.Lines.Count; i++)
        {
            var first = i;
            var text = new StringBuilder(module.Lines[i]);

            // The join stops once the text reaches MaxStatement. EndsWithContinuation trims
            // trailing blanks and leaves the `_`, which the next line drops: "x = a & _" then "
            // b" becomes "x = a &  b".
            while (text.Length < MaxStatement && EndsWithContinuation(text) && i + 1 < module.Lines.Count)
            {
                text.Length -= 1;
                text.Append(' ').Append(module.Lines[++i].Trim());
            }

            // A statement at or past the limit is skipped together with every line already joined
            // into it.
            if (text.Length >= MaxStatement)
            {
                continue;
            }

            var code = WithoutComment(text.ToString()).Trim();
            if (code.Length == 0)
            {
                continue;
            }

            // Excerpt and line number are those of the statement's first physical line, however
            // many lines it spans.
            var excerpt = Excerpt(module.Lines[first]);
            foreach (var statement in SplitStatements(code))
            {
                yield return new Statement(module.Name, first + 1, statement, excerpt);
            }
        }
    }

    /// <summary>True for a line that ends with <c>_</c> used as a continuation
    /// mark, which VBA treats as a space.</summary>
    private static bool EndsWithContinuation(StringBuilder text)
    {
        var end = text.Length - 1;
        while (end >= 0 && text[end] is '\t' or ' ')
        {
            end--;
        }

        // The `_` must follow a space or tab and have something before it, so a name that ends in
        // `_` does not continue the line.
        if (end < 1 || text[end] != '_' || text[end - 1] is not '\t' and not ' ')
        {
            return false;
        }

        // The text is left ending at the `_`; the caller removes it.
        text.Length = end + 1;
        return true;
    }

    /// <summary>A comment runs to the end of the line, unless its mark is
    /// within a string.</summary>
    private static string WithoutComment(string line)
    {
        var inString = false;
        // A doubled quote toggles twice and leaves the state as it was, so an apostrophe after
        // `""` inside a string is still text.
        for (var i = 0; i < line.Length; i++)
        {
            if (line[i] == '"')
            {
                inString = !inString;
            }
            else if (!inString && line[i] == '\'')
            {
                return line[..i];
            }
        }

        // Rem is recognised only as the first word of the line.
        var trimmed = line.TrimStart();
        return trimmed.StartsWith("Rem ", StringComparison.OrdinalIgnoreCase) || trimmed.Equals("Rem", StringComparison.OrdinalIgnoreCase)
            ? string.Empty
            : line;
    }

    /// <summary>
    /// One-line <c>If</c> statements stay whole, because the statements after
    /// <c>Then</c> belong to the branch and are split when it is read.
    /// Everything else is split at a bare <c>:</c>.
    /// </summary>
    private static IEnumerable<string> SplitStatements(string code)
    {
        // LineIf alone would also take a line like "If a Then b Then". A line ending in Then is a
        // block If and is split as usual.
        if (LineIf().IsMatch(code) && !BlockIf().IsMatch(code))
        {
            yield return code;
            yield break;
        }

        var inString = false;
        var start = 0;
        for (var i = 0; i < code.Length; i++)
        {
            if (code[i] == '"')
            {
                inString = !inString;
            }
            else if (!inString && code[i] == ':' && (i + 1 >= code.Length || code[i + 1] != '='))
            {
                // `:=` is a named argument, not the end of a statement.
                var part = code[start..i].Trim();
                if (part.Length > 0)
                {
                    yield return part;
                }

                start = i + 1;
            }
        }

        var rest = code[start..].Trim();
        if (rest.Length > 0)
        {
            yield return rest;
        }
    }

    /// <summary>The line as the finding shows it, without indentation or runs
    /// of spaces.</summary>
    private static string Excerpt(string line)
    {
        var text = Regex.Replace(line.Trim(), "\\s+", " ");
        // The cap includes the ellipsis: a 200-character line shows its first 119 characters and
        // "…".
        return text.Length > MaxExcerpt ? text[..(MaxExcerpt - 1)] + "…" : text;
    }

    /// <summary>
    /// The control kind a control's name stands for, by the form-building
    /// prefixes macros are written with. Only where a capital, a digit or an
    /// underscore follows the prefix, so an ordinary word that starts with one
    /// is not mistaken for a control.
    /// </summary>
    internal static string? ControlType(string name)
    {
        // The match is case-sensitive and needs a capital, digit or underscore after the prefix.
        // "lblName" is no control, since "lb" is followed by "l", and neither is "TxtName".
        var match = ControlPrefix().Match(name);
        if (!match.Success)
        {
            return null;
        }

        // chk, cb, opt, ob and tgl all fall to bool. "cbStatus" is a check box while "cboStatus"
        // is a list, since the lookahead rejects "cb" followed by "o".
        return match.Groups[1].Value switch
        {
            "txt" or "tb" => "text",
            "cbo" or "cbx" or "cmb" or "lst" or "lb" => "enum",
            "dtp" or "dt" => "date",
            _ => "bool"
        };
    }

    /// <summary>
    /// The control a reference to one names, whether written as the field's
    /// name or as <c>Me.txtClient.Value</c>. <c>null</c> for anything else, so
    /// an expression built out of the document's own values is never mistaken
    /// for a form's control.
    /// </summary>
    internal static string? ReferenceName(string text)
    {
        // "Me.txtClient.Value" and "frmMain.txtClient" both give txtClient. More than three parts,
        // a quote, a space or a call gives null.
        var parts = text.Split('.');
        if (parts.Length > 3
            || parts.Any(part => part.Length == 0 || !char.IsAsciiLetter(part[0]) || !part.All(c => char.IsAsciiLetterOrDigit(c) || c == '_')))
        {
            return null;
        }

        // A trailing Text, Value or Caption is dropped only when something comes before it.
        if (parts.Length > 1 && parts[^1].ToLowerInvariant() is "text" or "value" or "caption")
        {
            parts = parts[..^1];
        }

        return parts[^1];
    }

    /// <summary>The Create field type a classic control kind belongs to, or
    /// <c>null</c> for one Create has no field for.</summary>
    internal static string? TypeOfKind(string kind) => kind switch
    {
        "text" => "text",
        "combo" or "list" => "enum",
        "check" or "option" or "toggle" => "bool",
        _ => null
    };

    /// <summary>A control's name with its kind prefix and any leading
    /// underscores taken off.</summary>
    internal static string Bare(string control) => ControlPrefix().Replace(control, string.Empty).TrimStart('_');

    /// <summary>The field id a name becomes, or <c>null</c> where none can be
    /// made.</summary>
    internal static string? IdOf(string name) => TemplateAuthoring.FieldFrom(BookmarkImporter.LabelFrom(name));

    /// <summary>A choice's answer code: its text, lower-cased and broken at
    /// whatever is not a letter or a digit. The code is what a condition names,
    /// so it is made once and travels with the survey.</summary>
    internal static string CodeOf(string label)
    {
        // "Full-time (40h)" gives full-time-40h. Letters outside a–z break the text like
        // punctuation, and a label with no letter or digit left gets option.
        var words = Regex.Split(label.ToLowerInvariant(), "[^a-z0-9]+").Where(word => word.Length != 0);
        return string.Join('-', words) is { Length: > 0 } code ? code : "option";
    }

    /// <summary>A negated condition turned into the plain one it stands for
    /// where it can be: a double negation, a yes/no answer or an answered
    /// test.</summary>
    internal static TemplateCondition Simplified(TemplateCondition condition)
    {
        // Only the outermost Not is looked at. A Not around anything but a Not, Yes, No or an
        // Answered test stays as it is.
        if (condition.Not?.Not is { } inner)
        {
            return Simplified(inner);
        }

        if (condition.Not is { Field: not null, EqualTo: "Yes" } yes)
        {
            return new TemplateCondition { Field = yes.Field, EqualTo = "No" };
        }

        if (condition.Not is { Field: not null, EqualTo: "No" } no)
        {
            return new TemplateCondition { Field = no.Field, EqualTo = "Yes" };
        }

        if (condition.Not is { Field: not null, Answered: { } answered })
        {
            return new TemplateCondition { Field = condition.Not.Field, Answered = !answered };
        }

        return condition;
    }

    /// <summary>Every field a condition names, at any depth.</summary>
    internal static IEnumerable<string> Fields(TemplateCondition condition)
    {
        if (condition.Field is { } field)
        {
            yield return field;
        }

        // Walks Not, All and Any; a field named in several places is yielded each time.
        var inner = new[] { condition.Not }.OfType<TemplateCondition>()
            .Concat(condition.All ?? Array.Empty<TemplateCondition>())
            .Concat(condition.Any ?? Array.Empty<TemplateCondition>());
        foreach (var part in inner)
        {
            foreach (var name in Fields(part))
            {
                yield return name;
            }
        }
    }

    /// <summary>A condition in words, for the finding about it.</summary>
    internal static string Describe(TemplateCondition condition)
    {
        if (condition.Not is { } negated)
        {
            return "not (" + Describe(negated) + ")";
        }

        if (condition.All is { } all)
        {
            // All and Any are joined without parentheses, so nested groups read flat.
            return string.Join(" and ", all.Select(Describe));
        }

        if (condition.Any is { } any)
        {
            return string.Join(" or ", any.Select(Describe));
        }

        if (condition.EqualTo is { } value)
        {
            return condition.Field + " is " + value;
        }

        if (condition.Answered == true)
        {
            return condition.Field + " is answered";
        }

        if (condition.Answered == false)
        {
            return condition.Field + " is not answered";
        }

        return condition.Field ?? "?";
    }

    /// <summary>
    /// One statement, with the place it was written.
    /// </summary>
    /// <param name="Module">The module the line is in, for the note about it.</param>
    /// <param name="Line">The 1-based line the statement starts on.</param>
    /// <param name="Text">The statement, trimmed and with its comment removed.</param>
    /// <param name="Excerpt">The line as it is written, for the note.</param>
    private sealed record Statement(string Module, int Line, string Text, string Excerpt)
    {
        public string Where => $"{Module}, line {Line}";
    }

    /// <summary>One <c>If</c> and the tests it has collected so far: several
    /// <c>ElseIf</c> lines and the <c>Case</c> lines of a <c>Select Case</c> all
    /// belong to the same one.</summary>
    private sealed class Frame
    {
        /// <summary>
        /// In the order written; in a frame that is not in its Else, the last one is the branch's
        /// own test.
        /// </summary>
        public List<string> Tests { get; } = [];

        // A Select Case's subject is what each Case line is compared with.
        public string? Subject { get; init; }

        // Everything after an Else is the opposite of what came before it.
        public bool InElse { get; set; }
    }

    /// <summary>
    /// Where a value a statement reads comes from: a form control, a prompt,
    /// a literal, a macro's own variable, or something worked out of several.
    /// </summary>
    private abstract record Source
    {
        /// <summary>
        /// A form control by name.
        /// </summary>
        public sealed record Control(string Name) : Source;

        /// <summary>
        /// A value the macro asks for with a box while it runs, which is the same
        /// ask as a question: the text is the box's words.
        /// </summary>
        public sealed record Prompt(string Text) : Source;

        public sealed record Fixed(string Text) : Source;

        /// <summary>A macro's own value: a constant, another form's answer, or the
        /// document's own fields and properties.</summary>
        public sealed record Variable(string Name) : Source;

        /// <summary>
        /// What the macro works out rather than asks: built from the controls it
        /// reads and text of its own, and whether it formats a date.
        /// </summary>
        public sealed record Worked(IReadOnlyList<string> Controls, bool Date) : Source;
    }

    /// <summary>
    /// The whole project in one read: the options each list is given, the
    /// locals and prompts the macros assign, which control fills which field,
    /// and the findings, questions and conditions that come of them.
    /// </summary>
    private sealed class Reader(IReadOnlySet<string> forms, IReadOnlyDictionary<string, string> captions, IReadOnlyList<VbaFormControl> controls)
    {
        private readonly IReadOnlySet<string> forms = forms;
        private readonly IReadOnlyDictionary<string, string> captions = captions;
        private readonly IReadOnlyList<VbaFormControl> controls = controls;

        private readonly List<ImportNote> _findings = [];

        /// <summary>Findings that say a form is shown, by where they are and
        /// which form the macro shows.</summary>
        private readonly List<(int At, string Form)> _formsShown = [];

        private readonly Dictionary<string, VbaQuestion> _questions = new(StringComparer.Ordinal);

        private readonly Dictionary<string, string> _fills = new(StringComparer.OrdinalIgnoreCase);

        private readonly Dictionary<string, TemplateCondition?> _conditions = new(StringComparer.OrdinalIgnoreCase);

        private readonly HashSet<string> _conditionFields = new(StringComparer.Ordinal);

        private readonly Dictionary<string, List<string>> _options = new(StringComparer.OrdinalIgnoreCase);

        private readonly Dictionary<string, string> _locals = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>Locals an <c>InputBox</c> gives, by the question the variable is.</summary>
        private readonly Dictionary<string, string> _prompts = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>Which field id a form control fills.</summary>
        private readonly Dictionary<string, string> _controlIds = new(StringComparer.OrdinalIgnoreCase);

        private readonly HashSet<string> _loopsReported = [];

        /// <summary>Procedures the project defines, so a macro running one of
        /// its own is not reported as calling another template.</summary>
        private readonly HashSet<string> _procedures = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>Defaults held for a question the macros' tests use, which only
        /// take effect once the question exists, after every statement is read.</summary>
        private readonly Dictionary<string, string> _defaults = new(StringComparer.Ordinal);

        /// <summary>
        /// Learns what statements declare before any is read: procedures, list
        /// options, prompts, locals and the controls that fill fields.
        /// </summary>
        public void Learn(List<Statement> statements)
        {
            foreach (var statement in statements)
            {
                try
                {
                    LearnOne(statement.Text);
                }
                catch (RegexMatchTimeoutException)
                {
                    // A statement that cannot be matched in time is left
                    // unlearned; reading it reports it.
                }
            }
        }

        private void LearnOne(string text)
        {
            if (VbaPatterns.ProcedureStart().Match(text) is { Success: true } procedure)
            {
                _procedures.Add(procedure.Groups[1].Value);
            }

            if (VbaPatterns.AddItem().Match(text) is { Success: true } add)
            {
                Option(add.Groups[1].Value, add.Groups[2].Value);
                // An AddItem line is only an option and is learned as nothing else.
                return;
            }

            if (VbaPatterns.ListArray().Match(text) is { Success: true } array)
            {
                // Every quoted string in the Array call becomes an option, in the order written.
                foreach (Match item in Regex.Matches(array.Groups[2].Value, "\"([^\"]*)\""))
                {
                    Option(array.Groups[1].Value, item.Groups[1].Value);
                }

                return;
            }

            if (VbaPatterns.InputBoxAssign().Match(text) is { Success: true } prompt)
            {
                _prompts[prompt.Groups[1].Value] = prompt.Groups[2].Value;
                return;
            }

            // A variable, property or bookmark filled from a form control gives
            // that control the target's field id, so both share one question.
            if (Target(text) is { } target
                && Resolve(target.Value) is Source.Control source
                && VbaPatterns.IdOf(target.Name) is { } bookmarkId)
            {
                // The first target a control fills gives it its id, and later fills keep it. A
                // local is followed only if it was learned before this statement.
                _controlIds.TryAdd(source.Name, bookmarkId);
            }
            else if (VbaPatterns.LocalAssign().Match(text) is { Success: true } local)
            {
                // A local keeps the first value it was given; later assignments are ignored.
                _locals.TryAdd(local.Groups[1].Value, local.Groups[2].Value.Trim());
            }
        }

        private void Option(string control, string value)
        {
            if (value.Trim().Length == 0)
            {
                return;
            }

            if (!_options.TryGetValue(control, out var list))
            {
                _options[control] = list = [];
            }

            // Options keep the order they were first learned in, without duplicates. ListIndex
            // counts rows in this order.
            if (!list.Contains(value, StringComparer.Ordinal))
            {
                list.Add(value);
            }
        }

        /// <summary>
        /// A call's value with its named arguments taken off, so
        /// <c>Variables.Add(Name:="match", Value:=txtCell.Value)</c> reads as the
        /// value <c>txtCell.Value</c>.
        /// </summary>
        private static string ValueArgument(string value)
        {
            var inString = false;
            var depth = 0;

            for (var i = 0; i < value.Length; i++)
            {
                var c = value[i];
                if (c == '"')
                {
                    inString = !inString;
                }
                else if (!inString && c == '(')
                {
                    depth++;
                }
                else if (!inString && c == ')')
                {
                    depth--;
                }
                else if (!inString && depth == 0 && c is ',' && VbaPatterns.NamedArgument().IsMatch(value[(i + 1)..]))
                {
                    return value[..i].Trim();
                }
            }

            return value;
        }

        private static (string Kind, string Name, string Value)? Target(string text)
        {
            if (VbaPatterns.VariableSet().Match(text) is { Success: true } variable)
            {
                return ("variable", variable.Groups[1].Value, variable.Groups[2].Value);
            }

            if (VbaPatterns.VariableAdd().Match(text) is { Success: true } added)
            {
                return ("variable", added.Groups[1].Value, ValueArgument(added.Groups[2].Value));
            }

            if (VbaPatterns.PropertySet().Match(text) is { Success: true } property)
            {
                return ("property", property.Groups[1].Value, property.Groups[2].Value);
            }

            if (VbaPatterns.PropertyAdd().Match(text) is { Success: true } addedProperty)
            {
                return ("property", addedProperty.Groups[1].Value, ValueArgument(addedProperty.Groups[2].Value));
            }

            if (VbaPatterns.BookmarkFill().Match(text) is { Success: true } fill)
            {
                // Group 2 holds the value of `Text =`, group 3 the argument of InsertAfter or
                // InsertBefore.
                return ("bookmark", fill.Groups[1].Value, fill.Groups[2].Success ? fill.Groups[2].Value : fill.Groups[3].Value);
            }

            return null;
        }

        /// <summary>
        /// Reads a value: a literal is a constant, <c>InputBox</c> is a question
        /// asked while the macro runs, a control name is the control, a local is
        /// followed to what it holds, and anything else is worked out. Wrapper
        /// calls such as <c>Trim(textbox.Value)</c> are taken off first.
        /// </summary>
        private Source Resolve(string expression, int depth = 0)
        {
            var text = Unwrapped(expression.Trim());

            if (VbaPatterns.Literal().Match(text) is { Success: true } literal)
            {
                return new Source.Fixed(literal.Groups[1].Value.Replace("\"\"", "\"", StringComparison.Ordinal));
            }

            if (Regex.IsMatch(text, "^InputBox\\s*\\(", RegexOptions.IgnoreCase) is true
                && Regex.Match(text, "\"([^\"]*)\"") is { Success: true } shown)
            {
                return new Source.Prompt(shown.Groups[1].Value);
            }

            if (VbaPatterns.ReferenceName(text) is string name)
            {
                // A local that leads to a control wins first. Chains are followed at most three
                // deep, so `a = b` with `b = a` ends. `sName = Trim(txtClient.Value)` then
                // `Variables("Client") = sName` resolves to txtClient.
                if (depth < 3 && _locals.TryGetValue(name, out var local)
                    && Resolve(local, depth + 1) is Source.Control asLocal)
                {
                    return asLocal;
                }

                // A prefixed name is a control even when a local of that name leads elsewhere.
                if (VbaPatterns.ControlType(name) is not null)
                {
                    return new Source.Control(name);
                }

                // A local an InputBox filled is the question that box asked.
                if (_prompts.TryGetValue(name, out var prompt))
                {
                    return new Source.Prompt(prompt);
                }

                if (depth < 3 && _locals.TryGetValue(name, out var value))
                {
                    return Resolve(value, depth + 1);
                }

                // A name nothing explains is the macros' own variable.
                return new Source.Variable(name);
            }

            // Anything else is worked out: the controls it reads, and whether it
            // formats a date.
            var controls = Regex.Matches(text, "\\b([A-Za-z]\\w*)\\b")
                .Select(match => match.Groups[1].Value)
                .Where(name => VbaPatterns.ControlType(name) is not null)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            var date = VbaPatterns.DateFormat().IsMatch(text);

            return new Source.Worked(controls, date);
        }

        /// <summary>
        /// Macros write conversions around a value (<c>Trim(…)</c>,
        /// <c>CStr(…)</c>, <c>StrConv(…, vbUpperCase)</c> and a standing set of
        /// parentheses), and what is worth reporting is the value inside them.
        /// </summary>
        private static string Unwrapped(string text)
        {
            // Four layers at most: `Trim(CStr((txtA.Value)))` peels Trim, CStr and the parentheses
            // to txtA.Value.
            for (var peel = 0; peel < 4; peel++)
            {
                // "(a) & (b)" starts and ends with parentheses, but what lies between them does
                // not balance, so it stays whole.
                if (text.StartsWith('(') && text.EndsWith(')') && Balanced(text[1..^1]))
                {
                    text = text[1..^1].Trim();
                    continue;
                }

                if (VbaPatterns.Wrapper().Match(text) is not { Success: true } wrapper || !Balanced(wrapper.Groups[1].Value))
                {
                    break;
                }

                // Only the first argument is kept, cut at the first comma: `StrConv(txtName,
                // vbProperCase)` gives txtName.
                text = wrapper.Groups[1].Value.Split(',')[0].Trim();
            }

            return text;
        }

        /// <summary>Whether a text's parentheses all balance, string contents
        /// excepted.</summary>
        private static bool Balanced(string text)
        {
            var depth = 0;
            var inString = false;
            foreach (var c in text)
            {
                if (c == '"')
                {
                    inString = !inString;
                }
                else if (!inString && c == '(')
                {
                    depth++;
                }
                else if (!inString && c == ')' && --depth < 0)
                {
                    return false;
                }
            }

            return depth == 0;
        }

        /// <summary>
        /// Reads each statement within the <c>If</c>, <c>Select Case</c> and
        /// loop blocks around it, turning what it does into findings.
        /// </summary>
        public void Read(List<Statement> statements)
        {
            var frames = new Stack<Frame>();
            var loops = 0;
            string? gotoBookmark = null;

            void Step(Statement statement)
            {
                var text = statement.Text;

                // Frames and the loop count reset at every procedure's start and end, so a block
                // left open in one procedure never gates statements in the next.
                if (VbaPatterns.ProcedureStart().Match(text) is { Success: true } start)
                {
                    frames.Clear();
                    loops = 0;
                    var name = start.Groups[1].Value;
                    if (VbaPatterns.EntryPoints.Contains(name))
                    {
                        Add(statement, "entryPoint", ImportConfidence.Carried, $"{name} runs when {Runs(name)}: Create's form and Create document replace it, and what it does is read below");
                    }
                    return;
                }

                if (VbaPatterns.ProcedureEnd().IsMatch(text))
                {
                    frames.Clear();
                    loops = 0;
                    return;
                }

                // A block If opens a frame that collects its tests; ElseIf and
                // Else belong to the same frame.
                if (VbaPatterns.BlockIf().Match(text) is { Success: true } block)
                {
                    frames.Push(new Frame { Tests = { block.Groups[1].Value } });
                    return;
                }

                // An ElseIf, Else or Case with no open frame is not taken as a block line and goes
                // on to the later checks.
                if (VbaPatterns.ElseIf().Match(text) is { Success: true } elseIf && frames.Count > 0)
                {
                    frames.Peek().Tests.Add(elseIf.Groups[1].Value);
                    return;
                }

                if (VbaPatterns.ElseLine().IsMatch(text) && frames.Count > 0)
                {
                    frames.Peek().InElse = true;
                    return;
                }

                // End If and End Select pop the same stack, since If and Select Case frames share
                // it. One with no open frame is ignored.
                if (VbaPatterns.EndIf().IsMatch(text) || VbaPatterns.EndSelect().IsMatch(text))
                {
                    if (frames.Count > 0)
                    {
                        frames.Pop();
                    }
                    return;
                }

                if (VbaPatterns.SelectCase().Match(text) is { Success: true } selectCase)
                {
                    frames.Push(new Frame { Subject = selectCase.Groups[1].Value.Trim() });
                    return;
                }

                // Checked before CaseLine, whose pattern also matches "Case Else".
                if (VbaPatterns.CaseElse().IsMatch(text) && frames.Count > 0)
                {
                    frames.Peek().InElse = true;
                    return;
                }

                if (VbaPatterns.CaseLine().Match(text) is { Success: true } caseLine && frames.Count > 0 && frames.Peek().Subject is { } subject)
                {
                    // Under `Select Case cboType.Text`, `Case "A", "B"` becomes `cboType.Text =
                    // "A" Or cboType.Text = "B"`. Each later Case joins the same frame, so Cases
                    // read like an ElseIf ladder.
                    var tests = caseLine.Groups[1].Value.Split(',').Select(value => subject + " = " + value.Trim());
                    frames.Peek().Tests.Add(string.Join(" Or ", tests));
                    return;
                }

                if (VbaPatterns.LoopStart().IsMatch(text))
                {
                    loops++;
                    return;
                }

                if (VbaPatterns.LoopEnd().IsMatch(text))
                {
                    // A stray Next, Loop or Wend never takes the count below zero.
                    loops = Math.Max(0, loops - 1);
                    return;
                }

                // A one-line If is read inside a frame of its own, so the statements after Then
                // and after Else are gated by its test. The Else part flips the frame first, and
                // the frame is popped before the next statement.
                var line = VbaPatterns.LineIf().Match(text);
                if (line is { Success: true })
                {
                    var frame = new Frame { Tests = { line.Groups[1].Value } };
                    frames.Push(frame);
                    foreach (var fragment in VbaPatterns.SplitStatements(line.Groups[2].Value))
                    {
                        Act(statement with { Text = fragment }, frames, loops, ref gotoBookmark);
                    }
                    if (line.Groups[3].Success)
                    {
                        frame.InElse = true;
                        foreach (var fragment in VbaPatterns.SplitStatements(line.Groups[3].Value))
                        {
                            Act(statement with { Text = fragment }, frames, loops, ref gotoBookmark);
                        }
                    }
                    frames.Pop();
                    return;
                }

                Act(statement, frames, loops, ref gotoBookmark);
            }

            foreach (var statement in statements)
            {
                try
                {
                    Step(statement);
                }
                catch (RegexMatchTimeoutException)
                {
                    // The statement is reported and the rest of the module is still read.
                    Add(statement, "other", ImportConfidence.Rebuild, "a statement too long or tangled to read: a person reads it");
                }
            }
        }

        /// <summary>When an entry point runs, in the wording the findings use.</summary>
        private static string Runs(string name) => name.ToLowerInvariant() switch
        {
            "autonew" or "document_new" => "a document is made from the template (File > New)",
            "autoopen" or "document_open" => "a document from the template is opened",
            "autoexec" => "Word starts",
            _ => "a document from the template is closed"
        };

        private void Act(Statement statement, Stack<Frame> frames, int loops, ref string? gotoBookmark)
        {
            var text = statement.Text;
            var pending = gotoBookmark;
            // The pending GoTo is taken and cleared on every statement, so it only reaches the
            // statement straight after it. `Selection.GoTo What:=wdGoToBookmark, Name:="Client"`
            // followed by `Selection.TypeText Text:=txtClient` fills bookmark Client. Any
            // statement between the two drops it.
            gotoBookmark = null;

            // Driven by what the document holds rather than by a question, this
            // places as many items as it finds, so it is not turned into a repeat
            // question and only said of here.
            if (loops > 0
                && Regex.IsMatch(text, "\\b(?:Rows\\.Add|Paragraphs\\.Add|InsertAfter|InsertBefore|TypeText|InsertParagraph\\w*|\\.Insert\\b)", RegexOptions.IgnoreCase))
            {
                // Keyed on module and line, so several inserting statements written on one line
                // give one finding.
                if (_loopsReported.Add($"{statement.Module}:{statement.Line}"))
                {
                    Add(statement, "repeat", ImportConfidence.Rebuild, "adds text or rows in a loop: make the text a repeat over a list question");
                }
                return;
            }

            // Target is tried only after the loop check. An insert into a bookmark inside a loop
            // is reported as a repeat, while a plain assignment inside a loop still reads as a
            // fill.
            if (!VbaPatterns.BookmarkDelete().IsMatch(text) && Target(text) is { } target)
            {
                Filled(statement, frames, target.Kind, target.Name, target.Value);
                return;
            }

            if (VbaPatterns.BookmarkDelete().Match(text) is { Success: true } delete)
            {
                Deleted(statement, frames, delete.Groups[1].Value);
                return;
            }

            if (VbaPatterns.GoToBookmark().Match(text) is { Success: true } goTo)
            {
                gotoBookmark = goTo.Groups[1].Value;
                return;
            }

            // `GoTo bookmark : Selection.TypeText Text:=X` fills the bookmark's own
            // place, which is the same job as `Variables(...) = X`.
            if (pending is not null && VbaPatterns.TypeText().Match(text) is { Success: true } filledBy)
            {
                Filled(statement, frames, "bookmark", pending, filledBy.Groups[1].Value, check: true);
                return;
            }

            if (VbaPatterns.TypeText().Match(text) is { Success: true } typed)
            {
                Typed(statement, typed.Groups[1].Value, "types {0} into the text where the cursor is");
                return;
            }

            // Word's Find and Replace is how a staged template is filled: the
            // words go where the Find looks for a token.
            if (VbaPatterns.Replacement().Match(text) is { Success: true } replaced)
            {
                Typed(statement, replaced.Groups[1].Value, "puts {0} in place of text a Find looks for");
                return;
            }

            // The classic form fields the Developer tab adds:
            // <c>FormFields("Name").Result = ...</c> is a place someone fills,
            // which is what a content control is, not a question.
            if (VbaPatterns.FormFieldFill().Match(text) is { Success: true } formField)
            {
                Add(statement, "place", ImportConfidence.Check, $"fills the legacy form field '{formField.Groups[1].Value}': mark it as a place (a content control) in Word");
                return;
            }

            // An AutoText entry or building block inserted by name is a clause
            // from the template's glossary.
            if (VbaPatterns.AutoTextInsert().Match(text) is { Success: true } autoText)
            {
                // Exactly one of the three alternatives succeeds, each with its own group.
                var name = new[] { autoText.Groups[1], autoText.Groups[2], autoText.Groups[3] }.First(group => group.Success).Value;
                var carried = Branch(frames);
                Add(statement, "clause", ImportConfidence.Check, $"inserts the AutoText or building block '{name}'{(frames.Count > 0 ? (carried is null ? " on a rule Create could not read" : " on a rule") : string.Empty)}: import the template's glossary as clauses (Import a clause bank) and place it with a clause place");
                return;
            }

            if (VbaPatterns.InsertFile().IsMatch(text))
            {
                Add(statement, "clause", ImportConfidence.Rebuild, "inserts another file: make that file a clause and place it");
                return;
            }

            // Only a module the project lists as a form counts. `x.Show` on anything else falls
            // through to the external checks.
            if (VbaPatterns.FormShow().Match(text) is { Success: true } show && forms.Contains(show.Groups[1].Value))
            {
                // The index is taken before the finding is added, so it points at the finding this
                // statement adds. Result rewrites that entry when no question comes of the project
                // at all.
                _formsShown.Add((_findings.Count, show.Groups[1].Value));
                Add(statement, "question", ImportConfidence.Carried, $"shows the form {show.Groups[1].Value}: its fields the macros use are the questions read here, labelled by what the form shows beside each, else by the field's name");
                return;
            }

            // Running the project's own procedure is dropped here, before the external patterns
            // would report Application.Run. Only a quoted name is recognised, so `Application.Run
            // sName` still reaches them.
            if (VbaPatterns.RunOwn().Match(text) is { Success: true } run
                && _procedures.Contains(run.Groups["name"].Value))
            {
                return;
            }

            // Strings are blanked first, so a string that only mentions one of
            // these is not taken for it, except for a query, which is written
            // inside a string.
            var withoutStrings = VbaPatterns.Quoted().Replace(text, "\"\"");
            // Only the first pattern that matches is reported. The query pattern reads the text
            // with its strings and comes before the one for CreateObject. So `Set cn =
            // CreateObject("ADODB.Connection")` is reported as querying a database.
            foreach (var (pattern, reads, raw) in VbaPatterns.External)
            {
                if (pattern.IsMatch(raw ? text : withoutStrings))
                {
                    Add(statement, "external", ImportConfidence.Rebuild, $"{reads}: Create never runs it; rebuild what it supplies as a connector, a question or a fixed value");
                    break;
                }
            }
        }

        /// <summary>Text the macros type or replace into the document: each form
        /// control it reads becomes a question placed there.</summary>
        private void Typed(Statement statement, string value, string what)
        {
            // `"Dear " & txtName & ","` splits into three parts, and only txtName becomes a
            // question.
            foreach (var part in Parts(value))
            {
                // The id learned for the control comes first, else one made from its name without
                // the prefix.
                if (Resolve(part) is Source.Control control && (_controlIds.GetValueOrDefault(control.Name) ?? VbaPatterns.IdOf(VbaPatterns.Bare(control.Name))) is { } id)
                {
                    var question = Ask(id, null, control.Name);
                    Add(statement, "question", ImportConfidence.Check, $"{string.Format(CultureInfo.InvariantCulture, what, $"the form's field {control.Name}")}: asked as “{question.Label}”, {TypeWords(question)}; place it where it goes");
                }
            }
        }

        /// <summary>An expression's text split at the <c>&amp;</c>s and
        /// <c>+</c>s joining several pieces, leaving string literals and
        /// calls whole so a <c>&amp;</c> inside one is not a join.</summary>
        private static IEnumerable<string> Parts(string text)
        {
            var depth = 0;
            var inString = false;
            var start = 0;
            for (var i = 0; i < text.Length; i++)
            {
                var c = text[i];
                if (c == '"')
                {
                    inString = !inString;
                    continue;
                }

                if (!inString && c == '(')
                {
                    depth++;
                }
                else if (!inString && c == ')')
                {
                    depth--;
                }
                else if (!inString && depth == 0 && c is '&' or '+')
                {
                    yield return text[start..i];
                    start = i + 1;
                }
            }

            yield return text[start..];
        }

        private void Filled(Statement statement, Stack<Frame> frames, string kind, string name, string value, bool check = false)
        {
            var source = Resolve(value);
            var bookmarkId = VbaPatterns.IdOf(name);
            var what = kind switch
            {
                "variable" => $"document variable {name}",
                "property" => $"document property {name}",
                _ => $"bookmark {name}"
            };

            // Returns before the fill is recorded, so a bookmark whose name gives no id is never
            // in Fills.
            if (bookmarkId is null)
            {
                Add(statement, "place", ImportConfidence.Rebuild, $"fills {what}, a name Create cannot make a question of: rename it to words (such as ClientName)");
                return;
            }

            if (kind == "bookmark")
            {
                // The first fill of a bookmark keeps its id.
                _fills.TryAdd(name, bookmarkId);
            }

            // Any open frame gates the statement, including a Select Case that has not reached a
            // Case yet.
            var gated = frames.Count > 0;
            var conditions = gated ? $", only when {Words(frames)}" : string.Empty;

            switch (source)
            {
                case Source.Control control:
                    {
                        var question = Ask(bookmarkId, BookmarkImporter.LabelFrom(name), control.Name);
                        Add(statement, "question", ImportConfidence.Check, $"the form's field {control.Name} fills {what}{conditions}: asked as “{question.Label}”, {TypeWords(question)}; check the label and type");
                        return;
                    }
                case Source.Prompt asked:
                    {
                        // The box's words are what the person is asked, so they
                        // label the question.
                        var label = WordFieldImporter.PromptLabel(asked.Text) ?? BookmarkImporter.LabelFrom(name);
                        Put(new VbaQuestion(bookmarkId, label, "text", [], "InputBox", asked.Text));
                        // A prompt on no rule, not reached through a GoTo, is carried as it
                        // stands. One on a rule, or typed at a bookmark a GoTo chose, needs a
                        // check.
                        Add(statement, "question", (check || gated) ? ImportConfidence.Check : ImportConfidence.Carried, $"asks “{asked.Text}” for {what}{conditions}: asked as “{label}”");
                        return;
                    }
                case Source.Fixed fixedValue:
                    // A value set on no rule is held as the question's default.
                    if (!gated && fixedValue.Text.Length > 0)
                    {
                        _defaults.TryAdd(bookmarkId, fixedValue.Text);
                    }

                    Add(statement, "place", ImportConfidence.Check, fixedValue.Text.Length == 0
                        ? $"empties {what}{conditions}"
                        : $"sets {what} to “{fixedValue.Text}”{conditions}: give the question that default, or make it a choice");
                    return;
                // A worked value that reads no control and formats no date falls through to
                // default, as a macro's own variable does.
                case Source.Worked worked when worked.Controls.Count > 0 || worked.Date:
                    {
                        // What the macro works out rather than asks becomes a
                        // worked-out question.
                        Put(new VbaQuestion(bookmarkId, BookmarkImporter.LabelFrom(name), worked.Date ? "date" : "text", [], "macro", null));
                        Add(statement, "question", ImportConfidence.Check, worked.Controls.Count > 0
                            ? $"works out {what} from {string.Join(", ", worked.Controls)}{conditions}: make it a worked-out question, or ask it"
                            : $"works out {what}{conditions}: make it a worked-out question, or ask it");
                        return;
                    }
                default:
                    // The macros' own value, not one a person answers.
                    Add(statement, "place", ImportConfidence.Check, $"keeps the macros' own value in {what}{conditions}, not one a person answers: if the document prints it, make it a fixed value or a worked-out question");
                    return;
            }
        }

        /// <summary>A bookmark the macros delete on a rule is a region, shown
        /// when that rule does not hold.</summary>
        private void Deleted(Statement statement, Stack<Frame> frames, string bookmark)
        {
            if (frames.Count == 0)
            {
                Add(statement, "condition", ImportConfidence.Check, $"always deletes bookmark {bookmark}: delete its text from the template");
                return;
            }

            // A rule that cannot be read is recorded without a condition, so the
            // bookmark's text stays and the finding asks for the rule.
            if (Branch(frames) is not { } down)
            {
                // The first deletion seen for a bookmark decides its condition. Later deletions of
                // the same bookmark only add findings.
                _conditions.TryAdd(bookmark, null);
                Add(statement, "condition", ImportConfidence.Rebuild, $"deletes bookmark {bookmark} on a rule Create could not read: mark its text as a region and give it the rule");
            }
            else
            {
                // The bookmark is deleted when the branch holds, so its region is shown when the
                // branch fails. A delete under `If chkGuarantor.Value = False` gives not(No),
                // which simplifies to the guarantor question being Yes.
                var condition = VbaPatterns.Simplified(new TemplateCondition { Not = down });
                _conditions.TryAdd(bookmark, condition);
                foreach (var field in VbaPatterns.Fields(condition))
                {
                    _conditionFields.Add(field);
                }
                Add(statement, "condition", ImportConfidence.Check, $"deletes bookmark {bookmark} unless {VbaPatterns.Describe(condition)}: proposed as a region shown when {VbaPatterns.Describe(condition)}; check the rule");
            }
        }

        /// <summary>
        /// The conditions from the outermost <c>If</c> in to this statement,
        /// collected one <c>If</c> at a time and joined with and. <c>null</c>
        /// when any test cannot be read or there is none.
        /// </summary>
        private TemplateCondition? Branch(Stack<Frame> frames)
        {
            var grounds = new List<TemplateCondition>();

            // A Stack enumerates from the top, so reversing it walks from the outermost frame
            // inwards. That is the order the grounds are joined in.
            foreach (var frame in frames.Reverse())
            {
                // A Select Case frame has no tests until its first Case line, so until then it
                // adds nothing to the rule.
                if (frame.Tests.Count == 0)
                {
                    continue;
                }

                var tests = new List<TemplateCondition?>();
                foreach (var test in frame.Tests)
                {
                    // Translating a test makes and stores questions for the controls it reads. A
                    // rule that is only read for a finding's words still adds its questions to the
                    // survey.
                    tests.Add(Translate(test));
                }

                // One unreadable test in any frame makes the whole branch unreadable. Leaving it
                // out would make the rule wider than the macro's.
                if (tests.Any(test => test is null))
                {
                    return null;
                }

                // In an Else or Case Else, every test of the frame has failed: If A / ElseIf B /
                // Else gives "not A and not B". An inner Else of B inside the Then branch of A
                // gives "A and not B".
                if (frame.InElse)
                {
                    grounds.AddRange(tests.Select(test => new TemplateCondition { Not = test }));
                }
                else
                {
                    // An ElseIf ladder is one statement against everything before
                    // it, so the ground for the branch that wins is that the
                    // earlier tests failed: "not A and not B and C".
                    grounds.AddRange(tests.Take(tests.Count - 1).Select(test => new TemplateCondition { Not = test }));
                    grounds.Add(tests[^1]!);
                }
            }

            return grounds.Count == 0 ? null : grounds.Count == 1 ? grounds[0] : new TemplateCondition { All = grounds };
        }

        /// <summary>The rule around a statement in words.</summary>
        private string Words(Stack<Frame> frames) => Branch(frames) is { } down ? VbaPatterns.Describe(down) : "a rule Create could not read";

        /// <summary>
        /// What a test means: "answered", a list's <c>Text</c> against a choice's
        /// words, a check box's <c>Value</c> against true or false, a list's row,
        /// joined with and, or and not. Anything else has no template feature
        /// that would read it, and stops the whole rule there.
        /// </summary>
        private TemplateCondition? Translate(string test, int depth = 0)
        {
            // Nesting deeper than eight levels of And, Or and Not is left unread.
            if (depth > 8)
            {
                return null;
            }

            var expression = Unwrapped(test.Trim());

            // Or is split before And, so And binds tighter, as in VBA: `a Or b And c` reads as a,
            // or both b and c. Not is tried only after both splits, so `Not a And b` is "not a"
            // and "b".
            if (SplitTop(expression, "Or") is { Count: > 1 } alternatives)
            {
                return All(alternatives.Select(part => Translate(part, depth + 1)), all: false);
            }

            if (SplitTop(expression, "And") is { Count: > 1 } both)
            {
                return All(both.Select(part => Translate(part, depth + 1)), all: true);
            }

            if (Regex.Match(expression, "^Not\\s+(.+)$", RegexOptions.IgnoreCase) is { Success: true } negated)
            {
                return Translate(negated.Groups[1].Value, depth + 1) is { } inner ? new TemplateCondition { Not = inner } : null;
            }

            if (VbaPatterns.LengthTest().Match(expression) is { Success: true } empty)
            {
                // `Len(x) = 0` reads as not answered; `<>`, `>` and `>=` read as answered.
                return Answered(empty.Groups[1].Value, answered: empty.Groups[2].Value != "=");
            }

            if (VbaPatterns.ListIndexTest().Match(expression) is { Success: true } index)
            {
                return ListIndex(index.Groups[1].Value, equal: index.Groups[2].Value == "=", int.Parse(index.Groups[3].Value, CultureInfo.InvariantCulture));
            }

            if (Compare(expression) is { } compared)
            {
                return compared;
            }

            // A bare reference is a test of its own: `If chkUrgent Then` means the check box is
            // Yes, and `If txtRef Then` means the box is answered.
            return QuestionOf(expression) is { } question
                ? question.Type == "bool" ? Field(question, equals: "Yes") : Field(question, answered: true)
                : null;
        }

        private static TemplateCondition? All(IEnumerable<TemplateCondition?> parts, bool all)
        {
            var reading = parts.ToList();
            if (reading.Any(part => part is null))
            {
                return null;
            }

            return all ? new TemplateCondition { All = reading } : new TemplateCondition { Any = reading };
        }

        /// <summary>
        /// A comparison between a question's value and a value
        /// (<c>cboStatus.Text = "Approved"</c>, <c>chkUrgent.Value = True</c>).
        /// <c>null</c> when either side cannot be read.
        /// </summary>
        private TemplateCondition? Compare(string text)
        {
            if (Regex.Match(text, "^(.+?)\\s*(<>|=)\\s*(.+)$") is not { Success: true } comparison)
            {
                return null;
            }

            if (QuestionOf(comparison.Groups[1].Value) is not { } subject)
            {
                return null;
            }

            var isNot = comparison.Groups[2].Value == "<>";
            var right = comparison.Groups[3].Value.Trim();

            TemplateCondition? reading;
            if (subject.Type is "bool")
            {
                // VBA's True is -1, so True and -1 read as Yes, and False and 0 as No. Any other
                // right-hand side leaves the test unread.
                reading = right.ToLowerInvariant() switch
                {
                    "true" or "-1" or "\"true\"" or "\"yes\"" => Field(subject, equals: "Yes"),
                    "false" or "0" or "\"false\"" or "\"no\"" => Field(subject, equals: "No"),
                    _ => null
                };
            }
            else if (VbaPatterns.Literal().Match(right) is { Success: true } literal)
            {
                var value = literal.Groups[1].Value.Replace("\"\"", "\"", StringComparison.Ordinal);
                if (value.Length == 0)
                {
                    // `= ""` asks whether the box is empty, `<> ""` whether it
                    // has been answered.
                    return Field(subject, answered: isNot);
                }

                if (subject.Type == "enum")
                {
                    // A value a list is compared with is added to its options, so a choice the
                    // macros only test for still appears. The condition names its code: "On Hold"
                    // becomes on-hold.
                    Option(subject.From, value);
                    Put(subject with { Options = _options.GetValueOrDefault(subject.From) ?? [value] });
                    reading = Field(subject, equals: VbaPatterns.CodeOf(value));
                }
                else
                {
                    reading = Field(subject, equals: value);
                }
            }
            else
            {
                reading = null;
            }

            // A `<>` comparison wraps the reading in Not; `= ""` and `<> ""` returned earlier with
            // the sense already set.
            return reading is null ? null : isNot ? new TemplateCondition { Not = reading } : reading;
        }

        /// <summary>
        /// A <c>Len(…)</c> test against 0, which asks whether a box has been
        /// answered: <c>Len(cboSpouse.Text) = 0</c>.
        /// </summary>
        private TemplateCondition? Answered(string expression, bool answered)
        {
            if (QuestionOf(expression) is not { } question)
            {
                return null;
            }

            return Field(question, answered: answered);
        }

        /// <summary>
        /// A test of which row a list has chosen: the answer code for that row,
        /// or not answered for -1.
        /// </summary>
        private TemplateCondition? ListIndex(string expression, bool equal, int index)
        {
            if (QuestionOf(expression) is not { } question || question.Type != "enum")
            {
                return null;
            }

            // Rows count from 0 in the order the options were learned. After AddItem "Single" and
            // AddItem "Married", ListIndex = 1 reads as the code married. A row past the known
            // options leaves the test unread.
            var reading = index == -1
                ? Field(question, answered: false)
                : _options.TryGetValue(question.From, out var rows) && index >= 0 && index < rows.Count
                    ? Field(question, equals: VbaPatterns.CodeOf(rows[index]))
                    : null;
            return reading is null ? null : equal ? reading : new TemplateCondition { Not = reading };
        }

        private TemplateCondition Field(VbaQuestion question, string? equals = null, bool? answered = null)
        {
            Put(question);
            return equals is null ? new TemplateCondition { Field = question.Id, Answered = answered } : new TemplateCondition { Field = question.Id, EqualTo = equals };
        }

        /// <summary>
        /// The question a value reads from: a document variable, or a form
        /// control.
        /// </summary>
        private VbaQuestion? QuestionOf(string expression)
        {
            var text = Unwrapped(expression.Trim());

            if (VbaPatterns.VariableRead().Match(text) is { Success: true } variable)
            {
                if (VbaPatterns.IdOf(variable.Groups[1].Value) is not { } id)
                {
                    return null;
                }

                return _questions.GetValueOrDefault(id) ?? new VbaQuestion(id, BookmarkImporter.LabelFrom(variable.Groups[1].Value), "text", [], variable.Groups[1].Value, null);
            }

            if (Resolve(text) is Source.Control control && (_controlIds.GetValueOrDefault(control.Name) ?? VbaPatterns.IdOf(VbaPatterns.Bare(control.Name))) is { } bookmarkId)
            {
                return Ask(bookmarkId, null, control.Name);
            }

            return null;
        }

        /// <summary>
        /// The question a form control is asked by, made once and kept for
        /// every use of the control.
        /// </summary>
        private VbaQuestion Ask(string id, string? label, string control)
        {
            // The control may already have a question under its field id.
            if (_controlIds.TryGetValue(control, out var bookmarkId) && _questions.TryGetValue(bookmarkId, out var already))
            {
                return already;
            }

            // The type comes from the control's prefix, else from the kind the
            // form's file gives it.
            var type = VbaPatterns.ControlType(control) ?? VbaPatterns.TypeOfKind(controls.FirstOrDefault(field => string.Equals(field.Name, control, StringComparison.OrdinalIgnoreCase))?.Kind ?? string.Empty) ?? "text";
            // Only a list is offered options.
            var offered = type == "enum" ? _options.GetValueOrDefault(control) ?? [] : [];

            // The box's own words, once a form has been seen: what the form
            // shows is the label.
            var prompt = Caption(control);

            // A question already made for the id is kept, unless it only stood
            // in for a worked-out or InputBox value, which the control now answers.
            var question = _questions.TryGetValue(id, out var current) && current.From is not ("macro" or "InputBox")
                ? _questions[id]
                : new VbaQuestion(id, prompt ?? label ?? BookmarkImporter.LabelFrom(VbaPatterns.Bare(control)), type, offered, control, null)
                {
                    LabelFromForm = prompt is not null
                };
            Put(question);
            // A control keeps the first id it was given.
            _controlIds.TryAdd(control, id);
            return question;
        }

        /// <summary>
        /// The label a form's control has, where the form's own file has been
        /// read, cleaned of the same punctuation a Word field's prompt carries.
        /// </summary>
        private string? Caption(string control)
        {
            if (!captions.TryGetValue(control, out var written))
            {
                return null;
            }

            return WordFieldImporter.PromptLabel(written) ?? written;
        }

        private void Put(VbaQuestion question)
        {
            // An empty id is never stored. Otherwise the latest question for an id replaces the
            // one before.
            if (question.Id.Length != 0)
            {
                _questions[question.Id] = question;
            }
        }

        /// <summary>What a question the macros ask is, for the finding about it.</summary>
        private static string TypeWords(VbaQuestion question) => question.Type switch
        {
            "bool" => "a yes/no question",
            "date" => "a date",
            "enum" when question.Options.Count > 0 => "a choice of " + string.Join(", ", question.Options.Select(option => $"“{option}”")),
            "enum" => "a choice whose items are set in the form's designer, which Create does not read yet: add them",
            _ => "text"
        };

        /// <summary>
        /// <paramref name="text"/> split at <paramref name="word"/> standing as a
        /// whole word between spaces, at depth zero and outside strings.
        /// <c>null</c> for one piece.
        /// </summary>
        private static List<string>? SplitTop(string text, string word)
        {
            var parts = new List<string>();
            var depth = 0;
            var inString = false;
            var start = 0;

            for (var i = 0; i < text.Length; i++)
            {
                var c = text[i];
                if (c == '"')
                {
                    inString = !inString;
                    continue;
                }

                if (!inString && c == '(')
                {
                    depth++;
                }
                else if (!inString && c == ')')
                {
                    depth--;
                }
                else if (!inString && depth == 0 && c == ' ' && i + word.Length + 2 <= text.Length
                    && string.Compare(text, i + 1, word, 0, word.Length, StringComparison.OrdinalIgnoreCase) == 0 && text[i + word.Length + 1] == ' ')
                {
                    parts.Add(text[start..i]);
                    start = i + word.Length + 2;
                    // Set one before start, so the loop resumes right after the word and its
                    // trailing space.
                    i = start - 1;
                }
            }

            parts.Add(text[start..]);
            return parts.Count > 1 ? parts : null;
        }

        private void Add(Statement statement, string kind, ImportConfidence confidence, string text) => _findings.Add(new ImportNote
        {
            Kind = kind, Confidence = confidence, Text = text, Excerpt = statement.Excerpt, Where = statement.Where
        });

        public VbaReading Result()
        {
            // Every control from the form files that no statement tied to a field is asked too,
            // option buttons aside. This happens before the option groups, so these ids are taken
            // first.
            foreach (var field in controls.Where(field => field.Kind != "option" && !_controlIds.ContainsKey(field.Name)))
            {
                if (VbaPatterns.IdOf(VbaPatterns.Bare(field.Name)) is { } id)
                {
                    Ask(id, null, field.Name);
                }
            }

            // Option buttons form one choice per form and frame. The label is
            // the frame's name where it is not a generic one, else the frame's
            // caption, else the single option, the form's name for many options,
            // or the options themselves. Buttons already taken for a field are
            // not questions of their own.
            foreach (var group in controls.Where(field => field.Kind == "option").GroupBy(field => (field.Form, Group: field.Group ?? string.Empty)))
            {
                var offered = group.Select(field => field.Caption ?? BookmarkImporter.LabelFrom(VbaPatterns.Bare(field.Name))).ToList();
                var frameCaption = group.Select(field => field.GroupCaption).FirstOrDefault(caption => caption is { Length: > 0 });
                string label;
                if (group.Key.Group.Length != 0 && !VbaPatterns.GenericFrame().IsMatch(group.Key.Group))
                {
                    label = BookmarkImporter.LabelFrom(VbaPatterns.Bare(group.Key.Group));
                }
                else if (frameCaption is not null)
                {
                    label = WordFieldImporter.PromptLabel(frameCaption) ?? frameCaption;
                }
                else if (offered.Count == 1)
                {
                    label = offered[0];
                }
                else if (offered.Count > 3)
                {
                    // Four or more options take the form's name without its prefix: frmClient
                    // gives a label made from Client.
                    label = BookmarkImporter.LabelFrom(VbaPatterns.FormPrefix().Replace(group.Key.Form, string.Empty));
                }
                else
                {
                    // Two or three options are listed, as in "Yes, No or Maybe".
                    label = string.Join(", ", offered[..(offered.Count - 1)]) + " or " + offered[^1];
                }

                // A group is skipped when any of its buttons already fills a field, its label
                // gives no id, or that id is taken.
                if (group.Any(field => _controlIds.ContainsKey(field.Name)) || VbaPatterns.IdOf(label) is not { } id || _questions.ContainsKey(id))
                {
                    continue;
                }

                // A single option reads as a yes/no question.
                Put(offered.Count == 1
                    ? new VbaQuestion(id, label, "bool", [], group.First().Name, null)
                    : new VbaQuestion(id, label, "enum", offered, group.Key.Group.Length == 0 ? group.Key.Form : group.Key.Group, null));
            }

            // A form shown without any question read from it puts its answers
            // straight into the text.
            if (_questions.Count == 0)
            {
                // Checked after the control and option questions are added, so it only rewrites
                // the findings when nothing at all is asked.
                foreach (var (at, form) in _formsShown)
                {
                    _findings[at] = _findings[at] with { Confidence = ImportConfidence.Rebuild, Text = $"shows the form {form}, but its answers go straight into the text, where Create can't read them: ask them again as questions" };
                }
            }

            // Options learned after a question was made still belong to it.
            foreach (var (key, question) in _questions.ToList())
            {
                if (question.Type == "enum" && _options.TryGetValue(question.From, out var offered) && offered.Count > question.Options.Count)
                {
                    _questions[key] = question with { Options = offered };
                }
            }

            // A value the macros set on no rule is the question's starting answer.
            foreach (var (id, value) in _defaults)
            {
                // A default never replaces one the question already has.
                if (_questions.TryGetValue(id, out var question) && question.Default is null)
                {
                    _questions[id] = question with { Default = value };
                }
            }

            return new VbaReading
            {
                Findings = _findings,
                Questions = _questions,
                Fills = _fills,
                Conditions = _conditions,
                ConditionFields = _conditionFields
            };
        }
    }
}
