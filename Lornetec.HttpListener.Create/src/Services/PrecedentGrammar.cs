/*
 * Finds blanks in precedent documents and turns each into a MarkupToken. Rewrite first normalises
 * the body: it wraps highlighted runs in ⟦…⟧, merges adjacent bracketed alternatives into one
 * [a/b] choice and turns drawn lines into ⟦label⟧ blanks. Unlabelled blanks take their label from
 * nearby words through Beside. Read then sorts each Tags match into a figure, a drafting note, a
 * choice or a named field, with LabelFor turning a blank's words into a name. All run text is
 * changed through ContractExpressGrammar.Retext.
 */
using System.CodeDom.Compiler;
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace Lornetec.HttpListener.Create.Services;

/// Precedent markup: [square blanks], highlighted runs, and alternatives in square brackets.
public sealed partial class PrecedentGrammar : MarkupGrammar
{
    /// Blanks whose contents carry nothing an author wrote in.
    private static readonly HashSet<string> Generic = new(StringComparer.OrdinalIgnoreCase)
    {
        "", "insert", "insert details", "insert text", "details", "x", "xx", "xxx", "●", "•", "…", "...", "blank",
    };

    public override string Id => "precedent";
    public override string Label => "precedent blanks";

    /// <summary>
    /// A bracket touching another bracket on its outer side neither starts nor ends a match, so
    /// [[…]] is skipped. ⟦…⟧ spans written by Rewrite are matched as well.
    /// </summary>
    [GeneratedRegex(@"(?<!\[)\[(?!\[)(?<body>[^\[\]\r\n]{1,300})\](?!\])|⟦(?<body>[^⟦⟧]{1,300})⟧",
        RegexOptions.CultureInvariant)]
    private static partial Regex Blanks();
    public override Regex Tags => Blanks();

    /// <summary>
    /// Strips a leading instruction such as "please insert the ", leaving only what is to be
    /// inserted.
    /// </summary>
    [GeneratedRegex(@"^(?:(?:please\s+)?(?:insert|enter|specify|state|add)(?:\s+the)?)\s+",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex Instruction();

    [GeneratedRegex(@"^(?:drafting note|note|where|consider|please|option\s*\d|optional|end of|delete|if\b|choose|select|##)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex Drafting();

    /// <summary>
    /// Matches a leading comma, or a determiner followed by at least three more words, which Read
    /// treats as optional wording.
    /// </summary>
    [GeneratedRegex(@"^(?:,|(?:the|each|any|that|this|such)\s+\S+\s+\S+\s+\S+)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex OptionalWording();

    /// <summary>
    /// Matches two or more bracketed groups in a row, each up to 80 characters with no slash. Each
    /// group is kept as a capture of alt.
    /// </summary>
    [GeneratedRegex(@"(?<!\[)(?:\[(?<alt>[^\[\]\r\n/]{1,80})\]){2,}(?!\])", RegexOptions.CultureInvariant)]
    private static partial Regex Alternatives();

    /// <summary>
    /// Matches a trailing example date made of a day number, a word and a four-digit year, which
    /// LabelFor drops.
    /// </summary>
    [GeneratedRegex(@"\s+\d{1,2}\s+[A-Za-z]+\s+\d{4}$", RegexOptions.CultureInvariant)]
    private static partial Regex ExampleDate();

    /// <summary>
    /// A drawn line is three or more underscores, five or more non-breaking spaces, or six or more
    /// spaces that follow a space and come before text.
    /// </summary>
    [GeneratedRegex(@"_{3,}|\u00A0{5,}|(?<= ) {6,}(?=\S)")]
    private static partial Regex Line();

    public override MarkupToken Read(Match tag)
    {
        // Leftover brackets are stripped, so [x] and ⟦x⟧ both give body x.
        var body = tag.Groups["body"].Value.Trim().Trim('[', ']', '⟦', '⟧').Trim();
        var words = body.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length;
        // For example, [10%] and [1,000] are figures, not fields.
        if (Regex.IsMatch(body, @"^[\d.,%$]+$"))
            return new MarkupToken(MarkupKind.Other, tag.Value) { Gist = MarkupGists.Figure };
        // A body of more than eight words is a note.
        if (Drafting().IsMatch(body) || OptionalWording().IsMatch(body) || words > 8)
            return new MarkupToken(MarkupKind.Other, tag.Value) { Gist = MarkupGists.DraftingNote };
        // For example, [the Buyer/the Seller] gives two options and the name "Buyer or Seller".
        // Every option must contain a letter.
        if (body.Contains('/'))
            if (body.Split('/').Select(option => option.Trim()).Where(option => option.Length > 0).ToList() is
                { Count: >= 2 } options
                && options.All(option => option.Any(char.IsLetter)))
                return new MarkupToken(MarkupKind.Field, tag.Value)
                {
                    Name = Choice(options),
                    Options = options,
                };
        // A slashed body with no letters, such as [1/2], is a note.
        if (body.Contains('/') && !body.Any(char.IsLetter))
            return new MarkupToken(MarkupKind.Other, tag.Value) { Gist = MarkupGists.DraftingNote };
        // Anything else is a field named by LabelFor, or "Blank" when the words name nothing. Any
        // mention of "date" sets the date format.
        return new MarkupToken(MarkupKind.Field, tag.Value)
        {
            Name = LabelFor(body) ?? "Blank",
            Format = body.Contains("date", StringComparison.OrdinalIgnoreCase) ? "date" : null,
        };
    }

    private static string Choice(List<string> options)
    {
        var name = string.Join(" or ", options.Select(option =>
            Regex.Replace(option, @"^(?i:the|a|an)\s+", string.Empty)));
        // A name over 50 characters is cut to 47, trimmed, and given an ellipsis.
        return name.Length <= 50 ? name : name[..47].TrimEnd() + "…";
    }

    /// Words naming a field, else null.
    internal static string? LabelFor(string words)
    {
        // For example, "insert name of the Buyer:" loses "insert " and the colon, giving "Name of
        // the Buyer".
        var label = ExampleDate().Replace(Instruction().Replace(words.Trim().Trim('⟦', '⟧'), string.Empty), string.Empty)
            .Trim().TrimEnd(':', '.');
        // Generic fillers, and text without letters, name nothing.
        if (Generic.Contains(label) || !label.Any(char.IsLetter))
            return null;
        // An all-capitals label is lowered first, so "PURCHASE PRICE" becomes "Purchase price".
        if (label.Any(char.IsLetter) && label.Where(char.IsLetter).All(char.IsUpper))
            label = label.ToLowerInvariant();
        return label.Length == 0 ? null : char.ToUpper(label[0], System.Globalization.CultureInfo.InvariantCulture) + label[1..];
    }

    public override string? LabelOf(string variable) => variable;

    public override void Rewrite(WordprocessingDocument document)
    {
        if (document.MainDocumentPart?.Document?.Body is not { } body)
            return;
        foreach (var paragraph in body.Descendants<Paragraph>().ToList())
        {
            // Highlighted runs become blanks, unless they sit inside an open bracket.
            var cells = paragraph.Typed();
            for (var i = 0; i < cells.Count; i++)
            {
                // A group starts at a highlighted run with visible text and no '['.
                // Whitespace-only highlighted runs can still extend it.
                if (!Highlighted(cells[i]) || cells[i].TextOf().Trim().Length == 0
                    || cells[i].TextOf().Contains('['))
                    continue;
                var end = i;
                while (end + 1 < cells.Count && Highlighted(cells[end + 1])
                       && !cells[end + 1].TextOf().Contains('['))
                    end++;
                // More '[' than ']' in the runs before the group means the highlight sits inside
                // an open bracket, so the whole group is skipped.
                if (string.Concat(cells.Take(i).Select(run => run.TextOf())).Count(c => c == '[') >
                    string.Concat(cells.Take(i).Select(run => run.TextOf())).Count(c => c == ']'))
                {
                    i = end;
                    continue;
                }
                if (i > 0)
                {
                    var before = cells[i - 1].TextOf();
                    // A "##" marker just before the highlight is removed, along with any other
                    // trailing '#'.
                    if (before.EndsWith("##", StringComparison.Ordinal))
                        ContractExpressGrammar.Retext(cells[i - 1], before.TrimEnd('#'));
                }
                // When the group is a single run, both marks land on it in turn, so "Price"
                // becomes "⟦Price⟧".
                ContractExpressGrammar.Retext(cells[i], "⟦" + cells[i].TextOf());
                ContractExpressGrammar.Retext(cells[end], cells[end].TextOf() + "⟧");
                i = end;
            }
            // Runs of bracketed alternatives become one [a/b] choice.
            foreach (var run in paragraph.Typed())
            {
                // For example, "[Buyer][Seller]" becomes "[Buyer/Seller]".
                var bracketed = Alternatives().Replace(run.TextOf(), choice =>
                    "[" + string.Join("/", choice.Groups["alt"].Captures.Select(alt => alt.Value.Trim())) + "]");
                if (bracketed != run.TextOf())
                    ContractExpressGrammar.Retext(run, bracketed);
                // Underlines become blanks, and blanks without a label take the words beside them.
                var wordRun = run.TextOf();
                // Lines are replaced first. Then a blank whose body neither names a field nor
                // holds a slash keeps its delimiters but takes the words beside it, or "Blank".
                var spelt = Blanks().Replace(Line().Replace(wordRun, line =>
                    "⟦" + (Beside(paragraph, run, line.Index) ?? "Blank") + "⟧"), blank =>
                        LabelFor(blank.Groups["body"].Value) is { }
                        || blank.Groups["body"].Value.Contains('/')
                            ? blank.Value
                            : blank.Value[0] + (Beside(paragraph, run, blank.Index) ?? "Blank") + blank.Value[^1]);
                if (spelt != wordRun)
                    ContractExpressGrammar.Retext(run, spelt);
            }
        }
    }

    /// <summary>
    /// Any highlight colour other than None counts.
    /// </summary>
    private static bool Highlighted(Run run) =>
        run.RunProperties?.Highlight?.Val is { Value: var value } && value != HighlightColorValues.None;

    /// The words the author put beside a blank: those before it, a bracketed note after it,
    /// or the first cell of its table row.
    private static string? Beside(Paragraph paragraph, Run run, int at)
    {
        var text = paragraph.TextOf();
        // The offset adds the text length of the runs before this one to the position within it.
        var offset = paragraph.Typed().TakeWhile(other => other != run).Sum(other => other.TextOf().Length) + at;
        // Takes up to the last three words of a letter-led stretch ending at the blank, so
        // "Purchase price: ____" gives "Purchase price". A lone article, conjunction or
        // preposition is rejected.
        var before = Regex.Match(text[..Math.Min(offset, text.Length)],
            @"([A-Za-z][A-Za-z' ]{0,40}?)[\s:]*$");
        if (LabelFor(before.Success ? string.Join(' ', before.Groups[1].Value.Split(' ', StringSplitOptions.RemoveEmptyEntries).TakeLast(3)) : string.Empty)
            is { } label && !Regex.IsMatch(label, "^(?i:the|a|an|of|and|or|to|on|in|by|for)$"))
            return label;
        // Otherwise, a short parenthesised note after the blank, as in "____ (name)", gives
        // "Name".
        var after = Regex.Match(text[Math.Min(offset, text.Length)..], @"^[^\(]{0,40}?\((?<words>[A-Za-z][^)]{0,30})\)");
        if (after.Success && LabelFor(after.Groups["words"].Value) is { } spelt)
            return spelt;
        // Last, a blank in a table takes its label from the first cell of its row, unless the
        // blank sits in that first cell.
        if (paragraph.Ancestors<TableCell>().FirstOrDefault() is { Parent: TableRow row } cell
            && row.Elements<TableCell>().FirstOrDefault() is { } first && !ReferenceEquals(first, cell))
            return LabelFor(first.InnerText);
        return null;
    }
}
