/*
 * Each method supplies a compiled, source-generated pattern for recognising one VBA construct in a
 * single trimmed expression, and every pattern stops with a timeout after 250 milliseconds.
 */
using System.Text.RegularExpressions;

namespace Lornetec.HttpListener.Create;

/// <summary>
/// Source-generated patterns for recognising common VBA constructs.
/// </summary>
internal static partial class BuiltInReplacements
{
    [GeneratedRegex(@"^(\w+)\.Show\b", RegexOptions.IgnoreCase, 250, "en-US")]
    internal static partial Regex ShowCallRegex();

    /// <summary>
    /// Alternatives are tried in order, so "cboCity" yields "cbo" rather than "cb", and the
    /// lookahead requires an uppercase letter, digit or underscore next without consuming it.
    /// </summary>
    [GeneratedRegex(@"^(txt|tb|cbo|cmb|cbx|lst|lb|chk|cb|opt|ob|tgl|dtp|dt)(?=[A-Z0-9_])", RegexOptions.None, 250)]
    internal static partial Regex ControlPrefixRegex();

    [GeneratedRegex(@"^(frm|form|uf)(?=[A-Z0-9_])", RegexOptions.None, 250)]
    internal static partial Regex FormPrefixRegex();

    /// <summary>
    /// A doubled quote inside the literal stays in the capture as two quote characters.
    /// </summary>
    [GeneratedRegex(@"^""((?:[^""]|"""")*)""$", RegexOptions.None, 250)]
    internal static partial Regex QuotedStringRegex();

    [GeneratedRegex(@"^(?:Trim|LTrim|RTrim|CStr|UCase|LCase|StrConv|Format)\$?\s*\((.+)\)$", RegexOptions.IgnoreCase, 250, "en-US")]
    internal static partial Regex StringFunctionRegex();

    /// <summary>
    /// This captures both the argument and the operator.
    /// </summary>
    [GeneratedRegex(@"^Len\s*\((.+)\)\s*(=|<>|>|>=)\s*0$", RegexOptions.IgnoreCase, 250, "en-US")]
    internal static partial Regex LenComparisonRegex();
}
