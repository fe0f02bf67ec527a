/*
 * Reads «…» and <<…>> tags into tokens, sorting each body into a note, a control instruction,
 * another instruction, a computed call or a field with an optional format after a colon.
 * KeepReturn strips a trailing // remark or | before the body is matched against Instruction, so
 * neither reaches a condition. Named and LabelOf read a component name's type suffix, so NAME TE
 * or name-d map to one variable family and a type.
 */
using System.Text.RegularExpressions;
using Lornetec.HttpListener.Create.Extensibility;

namespace Lornetec.HttpListener.Create.Services;

/// <summary>«…» with <<…>>, read the HotDocs way.</summary>
public sealed partial class HotDocsGrammar : MarkupGrammar
{
    public override string Id => "hotDocs";
    public override string Label => "HotDocs";

    public override Regex Tags => Chevrons();

    /// <summary>
    /// Both alternatives fill the same body group, one line and at most 200 characters long; the
    /// &lt;&lt;…&gt;&gt; lookahead refuses a body holding another &lt;&lt; or &gt;&gt;, so
    /// &lt;&lt;a&lt;&lt;b&gt;&gt; matches only &lt;&lt;b&gt;&gt;.
    /// </summary>
    [GeneratedRegex(@"«(?<body>[^«»\r\n]{1,200})»|<<(?<body>(?:(?!<<|>>)[^«»\r\n]){1,200})>>")]
    internal static partial Regex Chevrons();

    public override MarkupToken Read(Match tag)
    {
        var whole = tag.Value;
        // Checked on the raw body because KeepReturn would strip a leading // and leave nothing.
        if (tag.Groups["body"].Value.TrimStart().StartsWith("//", StringComparison.Ordinal))
            return new MarkupToken(MarkupKind.Comment, whole);

        // «IF Total = 0 // unpaid» is matched as IF with condition Total = 0.
        var body = KeepReturn().Replace(tag.Groups["body"].Value, string.Empty).Trim();

        // Instruction has no IgnoreCase option, so lower-case keywords such as «if x» are read as
        // fields below.
        if (Instruction().Match(body) is { Success: true } statement)
        {
            if (statement.Groups["if"].Success)
                return new MarkupToken(statement.Groups["else"].Success ? MarkupKind.ElseIf : MarkupKind.If, whole)
                {
                    Condition = MarkupConditions.Parse(statement.Groups["if"].Value),
                    Never = Never(statement.Groups["if"].Value)
                };
            if (statement.Groups["elseonly"].Success) return new MarkupToken(MarkupKind.Else, whole);
            // The pattern only admits END IF or END REPEAT, so anything but IF closes a repeat.
            if (statement.Groups["end"].Success)
                return new MarkupToken(MarkupKind.End, whole)
                {
                    Closes = statement.Groups["end"].Value == "IF" ? MarkupKind.If : MarkupKind.Repeat
                };
            // The first colon ends the list name: «REPEAT Children:b, c» gives Name Children and
            // Format b, c.
            if (statement.Groups["repeat"].Success)
                return new MarkupToken(MarkupKind.Repeat, whole)
                {
                    Name = statement.Groups["repeat"].Value.Trim(),
                    Format = statement.Groups["listFormat"].Success ? statement.Groups["listFormat"].Value : null
                };
            if (statement.Groups["insert"].Success)
                return new MarkupToken(MarkupKind.Clause, whole) { Name = statement.Groups["insert"].Value.Trim().Trim('"') };
            if (statement.Groups["note"].Success) return new MarkupToken(MarkupKind.Comment, whole);

            return new MarkupToken(MarkupKind.Other, whole);
        }

        // Not an instruction, so a field: NAME:format, a value to print.
        var colon = body.IndexOf(':');
        // «SUM(Fees):9,999» and «COUNT(List)» are calls and carry the WorkedOut gist instead of
        // becoming fields.
        if (Call().IsMatch(colon < 0 ? body : body[..colon].Trim()))
            return new MarkupToken(MarkupKind.Other, whole) { Gist = MarkupGists.WorkedOut };  // a call HotDocs computes

        // «Client Name:LASTNAME» gives Name Client Name and Format LASTNAME; with no colon the
        // format is null.
        return new MarkupToken(MarkupKind.Field, whole)
        {
            Name = (colon < 0 ? body : body[..colon]).Trim(),
            Format = colon < 0 ? null : body[(colon + 1)..].Trim()
        };
    }

    // Rule text may end in a // comment or a |, which change nothing.
    [GeneratedRegex(@"\s*//.*$|\s*\|\s*$")]
    private static partial Regex KeepReturn();

    [GeneratedRegex(
        @"^(?:(?<else>ELSE\s+)?IF\s+(?<if>.+)|(?<elseonly>ELSE)|END\s+(?<end>IF|REPEAT)|REPEAT\s+(?<repeat>[^:]+)(?::(?<listFormat>.*))?|INSERT\s+(?<insert>.+)|//(?<note>.*)|(?<other>(?:ASK|SET|ASSEMBLE|LIMIT|QUIT|INCREMENT|DECREMENT|SPACE|FORMAT|ERASE|ADD|CONCEPT|DEFAULT|GRAY|HIDE|SHOW|REQUIRE|ASCEND|DESCEND|FILTER|WHILE|END\s+WHILE|DEBUG|LANGUAGE|SCRIPT)\b.*))$",
         RegexOptions.CultureInvariant)]
    private static partial Regex Instruction();

    [GeneratedRegex(@"^[A-Za-z]\w*\s*\(.*\)$")]
    private static partial Regex Call();

    /// <summary>A rule that can never hold: FALSE, or two different numbers set equal.</summary>
    [GeneratedRegex(@"^\s*(?:FALSE|(?<a>\d+)\s*=\s*(?<b>\d+))\s*$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex NeverRule();

    /// <summary>
    /// FALSE in any case gives true, as do two different digit strings: 1 = 2 gives true, 3 = 3
    /// gives false.
    /// </summary>
    private static bool Never(string rule) => NeverRule().Match(rule) is { Success: true } match
        && (!match.Groups["a"].Success || match.Groups["a"].Value != match.Groups["b"].Value);

    /// <summary>
    /// The lazy name leaves the suffix to the end: «Party Name TE» gives Party Name and TE,
    /// «party-mc» gives party and mc.
    /// </summary>
    [GeneratedRegex(@"^(?<name>.+?)(?:\s+(?<suffix>TE|DA|NU|TF|MC|CO|DI)|-(?<suffix>t|n|d|tf|mc|c))$", RegexOptions.CultureInvariant)]
    private static partial Regex Suffixed();

    public override MarkupVariable? Named(string variable)
    {
        // A built-in, not declared in the file: the date of the day, or the item number.
        switch (variable.Trim().ToUpperInvariant())
        {
            case "TODAY": return new MarkupVariable(Type: "text", Label: "Today's date", Computed: "today");
            case "COUNTER": return new MarkupVariable(Type: "itemNumber");
        }

        // A component field: its suffix names its type.
        if (Suffixed().Match(variable.Trim()) is { Success: true } suffixed)
        {
            // Upper-casing lets -d, -n, -tf, -mc and -c share cases with DA, NU, TF, MC and CO;
            // TE, DI and -t fall to text.
            return suffixed.Groups["suffix"].Value.ToUpperInvariant() switch
            {
                "DA" or "D" => new MarkupVariable(Type: "date"),
                "TF" => new MarkupVariable(Type: "bool"),
                "NU" or "N" => new MarkupVariable(Type: "number"),
                "MC" => new MarkupVariable(Type: "enum"),
                "CO" or "C" => new MarkupVariable(Type: "computation"),
                _ => new MarkupVariable(Type: "text"),
            };
        }

        // Null means the name is neither a built-in nor suffixed.
        return null;
    }

    public override string LabelOf(string variable)
    {
        // A component is the name with its type after it (NAME TE, name-t); one variable, several fields.
        var suffixed = Suffixed().Match(variable.Trim());
        var family = suffixed.Success ? suffixed.Groups["name"].Value : variable;

        // A name ending in Dialog or DI names the same thing.
        family = Regex.Replace(family, @"\s+(Dialog|DI)$", string.Empty, RegexOptions.IgnoreCase);

        // «Party TE» and «Party Dialog» both reach base.LabelOf as Party.
        return base.LabelOf(family);
    }

    public override IEnumerable<string> SiblingsOf(string fileName) => HotDocsComponents.NamesBeside(fileName);

    public override IReadOnlyDictionary<string, MarkupVariable> Declared(ImportContext context) => HotDocsComponents.Read(context);
}
