/*
 * Turns Jinja-style tags into tokens: {{ … }} expressions become fields when they are a plain
 * dotted path or one wrapped in a known formatting call, {% … %} statements become if, elif, else,
 * end, include or for tokens, and {# … #} notes become comments. The Jinja pattern decides which
 * group a tag fills, and Read branches on that group before matching Statement or Wrapped against
 * its text.
 */
using System.Text.RegularExpressions;

namespace Lornetec.HttpListener.Create.Services;

/// <summary>Jinja like docassemble and Gavel both read it, and their filters and controls are the same words.</summary>
public sealed partial class JinjaGrammar : MarkupGrammar
{
    public override string Id => "jinja";
    public override string Label => "docassemble or Gavel";
    public override Regex Tags => Jinja();

    /// <summary>
    /// A statement may open with a p, tr, tc, r or sp letter and trim with - on either side;
    /// expressions and statements hold up to 200 brace-free characters, notes up to 400 on one
    /// line.
    /// </summary>
    [GeneratedRegex(@"\{\{(?<expr>[^{}]{1,200}?)\}\}|\{%-?(?<scope>p|tr|tc|r|sp)?\s+(?<stmt>[^{}]{1,200}?)\s*-?%\}|\{#(?<note>.{0,400}?)#\}", RegexOptions.CultureInvariant)]
    internal static partial Regex Jinja();

    /// <summary>
    /// client.name, children[0].dob and age_in_years() are paths; anything with spaces or operators
    /// is not.
    /// </summary>
    [GeneratedRegex(@"^[A-Za-z_]\w*(?:\.[A-Za-z_]\w*|\[\d+\])*(?:\(\))?$")]
    private static partial Regex Path();

    public override MarkupToken Read(Match tag)
    {
        var whole = tag.Value;
        if (tag.Groups["note"].Success) return new MarkupToken(MarkupKind.Comment, whole);

        if (tag.Groups["expr"].Success)
        {
            // Only the first | splits: {{ fee | round | int }} gives path fee and format round |
            // int.
            var parts = tag.Groups["expr"].Value.Split('|', 2);
            var path = parts[0].Trim();

            // Failing a plain path, Wrapped's path allows characters Path rejects, so it is
            // checked again: {{ currency(fee) }} gives Name fee and Format currency.
            if (Path().IsMatch(path))
                return new MarkupToken(MarkupKind.Field, whole) { Name = path, Format = parts.Length > 1 ? parts[1].Trim() : null };

            // The same value read another way: currency(path), nice_number(path), path.format(…).
            if (Wrapped().Match(path) is { Success: true } wrapped && Path().IsMatch(wrapped.Groups["path"].Value))
                return new MarkupToken(MarkupKind.Field, whole) { Name = wrapped.Groups["path"].Value, Format = wrapped.Groups["format"].Value };

            return new MarkupToken(MarkupKind.Other, whole);
        }

        var match = Statement().Match(tag.Groups["stmt"].Value.Trim());
        // Unmatched statements, such as set or a two-name loop like for k, v in x, stay Other.
        if (!match.Success) return new MarkupToken(MarkupKind.Other, whole);

        if (match.Groups["if"].Success || match.Groups["elif"].Success)
            return new MarkupToken(match.Groups["if"].Success ? MarkupKind.If : MarkupKind.ElseIf, whole)
            {
                Condition = MarkupConditions.Parse(match.Groups["cond"].Value)
            };
        if (match.Groups["else"].Success) return new MarkupToken(MarkupKind.Else, whole);
        if (match.Groups["endif"].Success) return new MarkupToken(MarkupKind.End, whole) { Closes = MarkupKind.If };
        if (match.Groups["endfor"].Success) return new MarkupToken(MarkupKind.End, whole) { Closes = MarkupKind.Repeat };
        if (match.Groups["include"].Success)
            return new MarkupToken(MarkupKind.Clause, whole) { Name = match.Groups["include"].Value.Trim().Trim('\'', '"') };

        // Only the for alternative is left here: for c in kids.items() gives list kids and alias
        // c.
        return new MarkupToken(MarkupKind.Repeat, whole)
        {
            Name = match.Groups["list"].Value.Trim(),       // .items() / .values() dress over the list, not inside it
            Alias = match.Groups["alias"].Value
        };
    }

    /// <summary>A wrapped read of one field: a language's functions (currency, capitalize, …) and a method that reads a value another way.</summary>
    [GeneratedRegex(@"^(?:(?<format>currency|format_date|format_time|format_number|nice_number|title_case|capitalize|upper|lower)\(\s*(?<path>[\w.\[\]]+)\s*(?:,[^()]*)?\)|(?<path>[\w.\[\]]+)\.(?<format>format|format_date)\([^()]*\))$")]
    private static partial Regex Wrapped();

    [GeneratedRegex(@"^(?:(?<if>if)\s+(?<cond>.+)|(?<elif>elif)\s+(?<cond>.+)|(?<else>else)|(?<endif>endif)|for\s+(?<alias>\w+)\s+in\s+(?<list>.+?)(?:\.items\(\)|\.values\(\))?|(?<endfor>endfor)|include\s+(?<include>.+))$",
         RegexOptions.CultureInvariant)]
    private static partial Regex Statement();
}
