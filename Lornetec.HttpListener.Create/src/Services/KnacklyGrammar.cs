/*
 * Turns tags written as {[...]} into markup tokens. Read first tries the anchored Statement
 * pattern for if, elseif, else, endif, list, endlist and // comments. A body that is not a
 * statement becomes a Field when the part before its first pipe is a dotted identifier path, and
 * Other otherwise, so unknown text passes through unchanged.
 */
using System;
using System.Text.RegularExpressions;

namespace Lornetec.HttpListener.Create.Services;

/// <summary>
/// Knackly: <c>{[field|format]}</c>, if/else blocks, list blocks
/// and comments.
/// </summary>
public sealed partial class KnacklyGrammar : MarkupGrammar
{
    public override string Id => "knackly";
    public override string Label => "Knackly";

    public override Regex Tags => Knackly();

    /// <summary>
    /// The body may not contain brackets or braces, so a match never spans a nested tag, and it is
    /// limited to 1 to 200 characters.
    /// </summary>
    [GeneratedRegex(@"\{\[(?<body>[^\[\]{}]{1,200})\]\}", RegexOptions.CultureInvariant)]
    internal static partial Regex Knackly();

    /// <summary>
    /// Each form is matched against the whole trimmed body, and list keeps only the text before its
    /// first pipe.
    /// </summary>
    [GeneratedRegex(
        @"^(?:(?<if>if)\s+(?<cond>.+)"
        + @"|(?<elif>elseif|else\s+if)\s+(?<cond>.+)"
        + @"|(?<else>else)"
        + @"|(?<endif>endif|/if)"
        + @"|list\s+(?<list>[^|]+)(?:\|.*)?"
        + @"|(?<endlist>endlist|/list)"
        + @"|//(?<note>.*))$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex Statement();

    public override MarkupToken Read(Match tag)
    {
        string raw = tag.Value;
        string body = tag.Groups["body"].Value.Trim();
        Match statement = Statement().Match(body);
        if (!statement.Success)
        {
            // A field is a bare path with an optional format after
            // a pipe; anything else is not ours to change.
            string[] field = body.Split('|', 2);
            // The path must start with a letter or underscore, so "2024" or "first name" stay
            // Other.
            if (!Regex.IsMatch(field[0].Trim(), @"^[A-Za-z_][\w.]*$"))
                return new MarkupToken(MarkupKind.Other, raw);
            return new MarkupToken(MarkupKind.Field, raw)
            {
                Name = field[0].Trim(),
                Format = field.Length > 1 ? field[1].Trim() : null,
            };
        }
        if (statement.Groups["if"].Success || statement.Groups["elif"].Success)
            return new MarkupToken(
                statement.Groups["if"].Success
                    ? MarkupKind.If
                    : MarkupKind.ElseIf, raw)
            {
                Condition = MarkupConditions.Parse(statement.Groups["cond"].Value),
            };
        if (statement.Groups["else"].Success)
            return new MarkupToken(MarkupKind.Else, raw);
        if (statement.Groups["endif"].Success)
            return new MarkupToken(MarkupKind.End, raw) { Closes = MarkupKind.If };
        if (statement.Groups["endlist"].Success)
            return new MarkupToken(MarkupKind.End, raw)
            {
                Closes = MarkupKind.Repeat,
            };
        if (statement.Groups["note"].Success)
            return new MarkupToken(MarkupKind.Comment, raw);
        // Only the list form is left here; "list Parties|sorted" yields the name "Parties".
        return new MarkupToken(MarkupKind.Repeat, raw)
        {
            Name = statement.Groups["list"].Value.Trim(),
        };
    }
}
