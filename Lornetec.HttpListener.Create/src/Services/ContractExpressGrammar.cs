/*
 * Reads Contract Express markup from a Word document. Rewrite first turns square-bracketed spans
 * into ⟦IF …⟧ or ⟦REPEAT …⟧ … ⟦END⟧ markers, but only where the opening bracket is followed by
 * superscript rule words. Tags then finds those markers along with {…} fields, and Read sorts each
 * match into a MarkupToken. Read turns rule words into conditions through Spelled and into list
 * names through ListOf. Runs are edited in place through Retext, which PrecedentGrammar also
 * calls.
 */
using System.CodeDom.Compiler;
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace Lornetec.HttpListener.Create.Services;

/// Contract Express: {Client name} for fields; square-bracketed rules are rewritten to ⟦IF …⟧ … ⟦END⟧.
public sealed partial class ContractExpressGrammar : MarkupGrammar
{
    public override string Id => "contractExpress";
    public override string Label => "Contract Express";

    /// <summary>
    /// Read tells fields from rules by which named group succeeded. A brace or newline inside
    /// braces, or a nested ⟦, stops a match.
    /// </summary>
    [GeneratedRegex(@"\{(?<field>[^{}\r\n]{1,200})\}|⟦(?<rule>[^⟦⟧]{1,300})⟧",
        RegexOptions.CultureInvariant)]
    private static partial Regex Tagged();
    public override Regex Tags => Tagged();

    /// <summary>
    /// A name is quoted text or an identifier, optionally followed by "Format" and the rest of the
    /// body. For example, {Amount Format "upper"} gives name Amount and format upper once Read
    /// trims the quotes.
    /// </summary>
    [GeneratedRegex(@"^(?:'(?<name>[^']+)'|(?<name>[A-Za-z_]\w*))(?:\s+Format\s+(?<format>.+))?$",
        RegexOptions.CultureInvariant)]
    private static partial Regex Field();

    public override MarkupToken Read(Match tag)
    {
        var text = tag.Value;
        if (tag.Groups["rule"].Success)
        {
            var rule = tag.Groups["rule"].Value.Trim();
            // The comparison is exact and case-sensitive on the trimmed rule, so "end" falls
            // through to the If branch.
            if (rule == "END")
                return new MarkupToken(MarkupKind.End, text);
            // Only the first word after REPEAT names the list. For example, ⟦REPEAT PartyCount⟧
            // gives Name "Partys" through ListOf.
            if (rule.StartsWith("REPEAT ", StringComparison.Ordinal))
                return new MarkupToken(MarkupKind.Repeat, text)
                {
                    Name = ListOf(rule["REPEAT ".Length..].Trim().Split(' ')[0]),
                };
            // Any other rule is a condition; its first three characters are dropped, and Rewrite
            // writes them as "IF ".
            return new MarkupToken(MarkupKind.If, text)
            {
                Condition = MarkupConditions.Parse(Spelled(rule["IF ".Length..])),
            };
        }
        var body = tag.Groups["field"].Value.Trim();
        // {Mark} in any case carries no data and becomes a Comment token.
        if (body.Equals("Mark", StringComparison.OrdinalIgnoreCase))
            return new MarkupToken(MarkupKind.Comment, text);
        // A quoted template name may hold spaces; an unquoted one ends at the first whitespace.
        var clause = Regex.Match(body, @"^(?:Include|Attach)\s+Template\s+(?:'(?<name>[^']+)'|(?<name>\S+))",
            RegexOptions.IgnoreCase);
        if (clause is { Success: true })
            return new MarkupToken(MarkupKind.Clause, text) { Name = clause.Groups["name"].Value };
        var field = Field().Match(body);
        // A bare if, select, not, and or or, in any case, is not taken as a field name and falls
        // through to Other.
        if (field is { Success: true }
            && !Regex.IsMatch(field.Groups["name"].Value, @"^(?i:if|select|not|and|or)$"))
            return new MarkupToken(MarkupKind.Field, text)
            {
                Name = field.Groups["name"].Value,
                Format = field.Groups["format"].Success
                    ? field.Groups["format"].Value.Trim('"')
                    : null,
            };
        return new MarkupToken(MarkupKind.Other, text);
    }

    /// count with the "Count"/"Number"/"Num" on the end cut off, pluralised.
    private static string ListOf(string count)
    {
        // For example, "PartyCount" gives "Party", then "Partys". "Count" alone leaves nothing, so
        // it is returned unchanged.
        var name = Regex.Replace(count, "(Count|Number|Num)$", string.Empty);
        return name.Length == 0 ? count :
            name.EndsWith('s') ? name : name + "s";
    }

    /// Turns a rule spelled in words into the symbols the condition parser reads.
    private static string Spelled(string rule)
    {
        var quoted = rule;
        quoted = Regex.Replace(quoted, @"\bKnown\s*\(", "answered(", RegexOptions.IgnoreCase);
        // Each pass also matches quoted names, so quoted text is copied back untouched. For
        // example, 'Party Type' Is 'Company' becomes 'Party Type' = 'Company'. Word boundaries
        // keep Is from matching inside IsNot.
        foreach (var (word, symbol) in new[]
        {
            ("IsNot", "!="), ("IsMoreThan", ">"), ("IsLessThan", "<"),
            ("IsAtLeast", ">="), ("IsAtMost", "<="), ("Is", "="),
        })
            quoted = Regex.Replace(quoted, $@"'[^']+'|\b{word}\b",
                m => m.Value[0] == '\'' ? m.Value : symbol, RegexOptions.IgnoreCase);
        // Quotes go last, giving Party Type = Company.
        return Regex.Replace(quoted, "'(?<name>[^']+)'", "${name}");
    }

    public override void Rewrite(WordprocessingDocument document)
    {
        if (document.MainDocumentPart?.Document?.Body is not { } body)
            return;
        // The stack is shared across paragraphs, so a rule opened in one paragraph can close in a
        // later one. True marks a bracket that opened a rule and false a plain bracket, so each
        // ']' pops its own partner.
        var hidden = new Stack<bool>();
        foreach (var paragraph in body.Descendants<Paragraph>().ToList())
        {
            var runs = paragraph.Typed();
            for (var i = 0; i < runs.Count; i++)
            {
                var text = runs[i].TextOf();
                if (text.IndexOfAny(['[', ']']) < 0)
                    continue;
                var rewritten = new System.Text.StringBuilder();
                for (var c = 0; c < text.Length; c++)
                {
                    var ch = text[c];
                    // A rule is recognised only when '[' ends its run and Rule finds rule words in
                    // the runs after it. Rule empties those runs, so this loop later skips them.
                    if (ch == '[' && c == text.Length - 1 && Rule(runs, i + 1) is { } rule)
                    {
                        hidden.Push(true);
                        // "Repeat " in any case loses its seven characters and is written as
                        // ⟦REPEAT …⟧; any other rule becomes ⟦IF …⟧.
                        rewritten.Append(rule.StartsWith("Repeat ", StringComparison.OrdinalIgnoreCase)
                            ? "⟦REPEAT " + rule[7..] + "⟧"
                            : "⟦IF " + rule + "⟧");
                    }
                    else if (ch == '[')
                    {
                        hidden.Push(false);
                        rewritten.Append(ch);
                    }
                    else if (ch == ']' && hidden.Count > 0)
                        rewritten.Append(hidden.Pop() ? "⟦END⟧" : "]");
                    else
                        rewritten.Append(ch);
                }
                Retext(runs[i], rewritten.ToString());
            }
        }
    }

    /// The superscript words after an opening bracket, which spell the rule; they are emptied once read.
    private static string? Rule(List<Run> runs, int from)
    {
        var words = new System.Text.StringBuilder();
        var end = from;
        while (end < runs.Count
               && runs[end].RunProperties?.VerticalTextAlignment?.Val?.Value ==
                  VerticalPositionValues.Superscript)
            words.Append(runs[end++].TextOf());
        // Fewer than two characters, or a first character that is not a letter, gives null and
        // leaves the runs as they were.
        if (words.ToString().Trim() is not { Length: > 1 } rule || !char.IsLetter(rule[0]))
            return null;
        for (var r = from; r < end; r++)
            Retext(runs[r], string.Empty);
        return rule;
    }

    /// <summary>
    /// The new text goes into the run's first Text element and the others are removed, so the run
    /// keeps its formatting. A run with no Text element is left unchanged.
    /// </summary>
    internal static void Retext(Run run, string text)
    {
        var runParts = run.Elements<Text>().ToList();
        if (runParts.Count == 0)
            return;
        runParts[0].Text = text;
        // Preserve keeps leading and trailing spaces in the saved XML.
        runParts[0].Space = SpaceProcessingModeValues.Preserve;
        foreach (var spare in runParts.Skip(1))
            spare.Remove();
    }
}
