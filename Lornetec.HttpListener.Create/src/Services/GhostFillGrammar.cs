/*
 * Recognises %[…] fill-points and turns each match into a markup token: a body shaped like a
 * function call, such as %[sum(a)], becomes an Other token, and any other body becomes a Field
 * named by its trimmed text.
 */
using System.Text.RegularExpressions;

namespace Lornetec.HttpListener.Create.Services;

/// <summary>%[…] fill-points, GhostFill's own markup.</summary>
public sealed partial class GhostFillGrammar : MarkupGrammar
{
    public override string Id => "ghostFill";
    public override string Label => "GhostFill";
    public override Regex Tags => Fillpoints();

    [GeneratedRegex(@"%\[(?<body>[^\[\]\r\n]{1,200})\]")]
    internal static partial Regex Fillpoints();

    [GeneratedRegex(@"^[A-Za-z]\w*\s*\(.*\)$")]
    private static partial Regex Call();

    public override MarkupToken Read(Match tag)
    {
        var name = tag.Groups["body"].Value.Trim();
        return Call().IsMatch(name) ? new MarkupToken(MarkupKind.Other, tag.Value)
            : new MarkupToken(MarkupKind.Field, tag.Value) { Name = name };
    }
}
