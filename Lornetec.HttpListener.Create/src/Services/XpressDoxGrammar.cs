/*
 * Reads the same «…» and <<…>> tags as HotDocsGrammar, by reusing its Chevrons pattern, but takes
 * each body as a function call or a bare name. Read cuts the body at the first ?, removes every
 * ../, then dispatches on the lower-cased call name to control, field, choice, comment or clause
 * tokens; unknown calls and unreadable names become Other. Arguments splits a call's argument text
 * at top-level commas, and Choices turns a quoted option list into separate options.
 */
using System.Text.RegularExpressions;

namespace Lornetec.HttpListener.Create.Services;

/// <summary>«If(…)»/«Response(…)» with <<If(…)>>, the functions record and evaluate.</summary>
public sealed partial class XpressDoxGrammar : MarkupGrammar
{
    public override string Id => "xpressDox";
    public override string Label => "XpressDox";
    public override Regex Tags => HotDocsGrammar.Chevrons();

    public override MarkupToken Read(Match tag)
    {
        var whole = tag.Value;

        // Only what comes before a '?', without any ../ steps.
        var body = tag.Groups["body"].Value.Split('?', 2)[0].Replace("../", string.Empty, StringComparison.Ordinal).Trim();

        // Singleline and anchored, so the body must be one name and a parenthesised tail; args is
        // everything between the first ( and the final ).
        if (Call().Match(body) is { Success: true } call)
        {
            var args = call.Groups["args"].Value.Trim();
            // Empty when there are no arguments, since Arguments then yields nothing.
            var first = Arguments(args).FirstOrDefault()?.Trim().Trim('\'', '"') ?? string.Empty;

            // Compared lower-cased, so If, IF and if land on the same case.
            switch (call.Groups["name"].Value.ToLowerInvariant())
            {
                case "if": return new MarkupToken(MarkupKind.If, whole) { Condition = MarkupConditions.Parse(args) };
                case "elseif": return new MarkupToken(MarkupKind.ElseIf, whole) { Condition = MarkupConditions.Parse(args) };
                case "else": return new MarkupToken(MarkupKind.Else, whole);
                // A bare End() carries no Closes value, unlike EndIf and EndForEach.
                case "end": return new MarkupToken(MarkupKind.End, whole);
                case "endif": return new MarkupToken(MarkupKind.End, whole) { Closes = MarkupKind.If };
                case "endforeach": return new MarkupToken(MarkupKind.End, whole) { Closes = MarkupKind.Repeat };
                case "foreach": return new MarkupToken(MarkupKind.Repeat, whole) { Name = first };

                case "format":
                case "formatdate":
                case "formatnumber":
                case "formatcurrency":
                    // Format(Amount, '#,##0') gives Name Amount and Format #,##0; FormatDate(Due)
                    // has no format argument, so its own name FormatDate stands as the format.
                    if (Variable().IsMatch(first))
                        return new MarkupToken(MarkupKind.Field, whole)
                        {
                            Name = first,
                            Format = string.Join(",", Arguments(args).Skip(1)).Trim().Trim('\'', '"') is { Length: > 0 } format ? format : call.Groups["name"].Value
                        };
                    break;

                case "tosentence":
                case "toupper":
                case "tolower":
                case "totitle":
                    if (Variable().IsMatch(first))
                        return new MarkupToken(MarkupKind.Field, whole) { Name = first, Format = call.Groups["name"].Value };
                    break;

                case "comment":
                    return new MarkupToken(MarkupKind.Comment, whole);

                case "choosefromlist":
                case "choosefromrdblist":
                case "choosefromsamples":
                    // Only the second argument is read: ChooseFromList(Gender, 'he,she|they')
                    // gives options he, she and they.
                    if (Variable().IsMatch(first))
                        return new MarkupToken(MarkupKind.Choices, whole) { Name = first, Options = Choices(Arguments(args).Skip(1).FirstOrDefault()) };
                    break;

                case "chooseusingcheckbox":
                    // Like ChooseFromList, but its options aren't read.
                    if (Variable().IsMatch(first))
                        return new MarkupToken(MarkupKind.Choices, whole) { Name = first, Options = Array.Empty<string>() };
                    break;

                case "include":
                case "inserttemplate":
                case "includetemplate":
                case "includetemplatefromrepository":
                case "includefromrepository":
                    return new MarkupToken(MarkupKind.Clause, whole) { Name = first };
            }
            // Unknown names, and known ones whose first argument isn't a plain name, end here.
            return new MarkupToken(MarkupKind.Other, whole);
        }

        // A bare name is a value to print.
        var colon = body.IndexOf(':');
        var name = (colon < 0 ? body : body[..colon]).Trim();
        return Variable().IsMatch(name) ? new MarkupToken(MarkupKind.Field, whole) { Name = name, Format = colon < 0 ? null : body[(colon + 1)..].Trim() }
            : new MarkupToken(MarkupKind.Other, whole);
    }

    private static IReadOnlyList<string> Choices(string? list)
    {
        var trimmed = list?.Trim();
        // Both ends must be quotes, of either kind and not necessarily the same; an unquoted or
        // missing list gives no options.
        return trimmed is { Length: >= 2 } && (trimmed[0] is '"' or '\'') && (trimmed[^1] is '"' or '\'')
            ? [.. trimmed[1..^1].Split([',', '|'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)]
            : Array.Empty<string>();
    }

    [GeneratedRegex(@"^(?<name>[A-Za-z]\w*)\s*\((?<args>.*)\)$", RegexOptions.Singleline)]
    private static partial Regex Call();

    /// <summary>
    /// Client.Address.City passes; Client[0] and names with spaces do not.
    /// </summary>
    [GeneratedRegex(@"^[A-Za-z_][\w.]*$")]
    private static partial Regex Variable();

    /// <summary>The call's arguments, split at their commas but not commas inside quotes or nested calls.</summary>
    internal static IEnumerable<string> Arguments(string args)
    {
        var depth = 0;
        char? quote = null;
        var start = 0;

        for (var i = 0; i < args.Length; i++)
        {
            var c = args[i];
            // Inside a quote only its own closing quote counts, so commas, brackets and the other
            // quote kind are skipped.
            if (quote is { } open) { if (c == open) quote = null; continue; }

            if (c is '"' or '\'') { quote = c; continue; }
            if (c == '(') { depth++; continue; }
            if (c == ')') { depth--; continue; }
            if (c != ',' || depth != 0) continue;

            // a, (b, c), 'd,e' yields a, (b, c) and 'd,e', with spaces and quotes kept for callers
            // to trim.
            yield return args[start..i];
            start = i + 1;
        }

        // An empty argument text yields nothing; a trailing comma yields an empty last piece.
        if (args.Length > 0) yield return args[start..];
    }
}
