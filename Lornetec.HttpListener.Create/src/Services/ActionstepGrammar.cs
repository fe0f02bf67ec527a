/*
 * Turns tags written as [[*...*]] into markup tokens. Read trims the tag body and matches it
 * against the anchored Statement pattern, so the whole body must be a single statement; a body
 * that fits no form is kept verbatim as Other. Conditions for IF and ELSE IF are stripped of
 * braced fields by Unbracketed before MarkupConditions.Parse sees them. A REPEAT is named after
 * the last dotted segment of its data_source, or "Items" when none is given.
 */
using System;
using System.Text.RegularExpressions;

namespace Lornetec.HttpListener.Create.Services;

/// <summary>
/// Actionstep: <c>[[*...*]]</c> statements for conditions and
/// repeats.  Braced fields inside a condition, with an optional
/// format after a pipe (<c>{Actionstep.Contact.Nickname|10|Left}</c>),
/// are reduced to their bare name.
/// </summary>
public sealed partial class ActionstepGrammar : MarkupGrammar
{
    public override string Id => "actionstep";
    public override string Label => "Actionstep";

    public override Regex Tags => Actionstep();

    public override bool PrintsThroughFields => true;

    /// <summary>
    /// The lazy body stops at the first "*]]", so two tags on one line match separately; a body
    /// longer than 200 characters never matches.
    /// </summary>
    [GeneratedRegex(@"\[\[\*(?<body>.{1,200}?)\*\]\]", RegexOptions.CultureInvariant)]
    internal static partial Regex Actionstep();

    /// <summary>
    /// END REPEAT and "REPEAT | END" come before the bare REPEAT form, which would otherwise accept
    /// "REPEAT | END" with "| END" as its list.
    /// </summary>
    [GeneratedRegex(
        @"^(?:(?<elseif>ELSE\s*IF|ELSEIF)\s+(?<cond>.+)"
        + @"|IF\s+(?<cond>.+)"
        + @"|(?<else>ELSE)"
        + @"|(?<endif>END\s*IF)"
        + @"|(?<endrepeat>END\s*REPEAT|REPEAT\s*\|\s*END)"
        + @"|REPEAT\s*(?<list>.*))$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex Statement();

    public override MarkupToken Read(Match tag)
    {
        string raw = tag.Value;
        Match statement = Statement().Match(
            tag.Groups["body"].Value.Trim());
        if (!statement.Success)
            return new MarkupToken(MarkupKind.Other, raw);
        // Both condition forms fill the same cond group, so the elseif group alone tells them
        // apart; "{Client.Age|3} > 18" reaches Parse as "Client.Age > 18".
        if (statement.Groups["cond"].Success)
            return new MarkupToken(
                statement.Groups["elseif"].Success
                    ? MarkupKind.ElseIf
                    : MarkupKind.If, raw)
            {
                Condition = MarkupConditions.Parse(
                    Unbracketed(statement.Groups["cond"].Value)),
            };
        if (statement.Groups["else"].Success)
            return new MarkupToken(MarkupKind.Else, raw);
        if (statement.Groups["endif"].Success)
            return new MarkupToken(MarkupKind.End, raw) { Closes = MarkupKind.If };
        if (statement.Groups["endrepeat"].Success)
            return new MarkupToken(MarkupKind.End, raw)
            {
                Closes = MarkupKind.Repeat,
            };

        // "REPEAT data_source=Matter.Parties" gives the name "Parties"; [\w.]+ stops at the first
        // space or other character outside that set.
        Match source = Regex.Match(
            statement.Groups["list"].Value,
            @"data_source\s*=\s*(?<source>[\w.]+)",
            RegexOptions.IgnoreCase);
        return new MarkupToken(MarkupKind.Repeat, raw)
        {
            Name = source.Success
                ? source.Groups["source"].Value.Split('.')[^1]
                : "Items",
        };
    }

    /// <summary>
    /// Replaces each braced field in a statement, with or without
    /// a format after a pipe, by its bare name.
    /// </summary>
    private static string Unbracketed(string text) =>
        Regex.Replace(
            text,
            @"\{(?<name>[^|{}]+)(?:\|[^{}]*)?\}",
            "${name}").Trim();
}
