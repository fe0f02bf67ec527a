using System.Text;

namespace Lornetec.HttpListener.Create.Sources;

/// <summary>A rule for a value, written as a template over a source row's fields: "IWN", or "{Client}-{Matter}". Alternatives are separated by | and tried in order. A field may say which part of its value it means - "{Client:LookupId}".</summary>
public sealed class SourceExpression
{
    readonly IReadOnlyList<IReadOnlyList<Piece>> _alternatives;

    SourceExpression(string text, IReadOnlyList<IReadOnlyList<Piece>> alternatives)
    {
        Text = text;
        _alternatives = alternatives;
    }

    public string Text { get; }

    /// <summary>The fields and parts this names.</summary>
    public IReadOnlyList<(string Field, string? Part)> Reads => [.. _alternatives.SelectMany(pieces => pieces)
        .Where(piece => piece.Field is not null).Select(piece => (piece.Field!, piece.Part)).Distinct()];

    /// <summary>The template this configuration text parses to, or null when it is no template at all.</summary>
    public static SourceExpression? Parse(string? text) =>
        TryParse(text, out var expression, out _) ? expression : null;

    /// <summary>Why this text is not a usable template, or null when it is one.</summary>
    public static string? Problem(string? text) =>
        TryParse(text, out _, out var problem) ? null : problem;

    /// <summary>The row's value: the first alternative the row yields a value for, fields missing or empty leaving nothing.</summary>
    public string Evaluate(SourceRow row)
    {
        // An alternative that yields empty falls through to the next one. When every alternative
        // is empty, the result is "".
        foreach (var pieces in _alternatives)
        {
            var value = Evaluate(pieces, row);
            if (value is { Length: > 0 })
                return value;
        }
        return "";
    }

    /// <summary>
    /// Text between two references survives only when both sides have a value. The text before the
    /// first reference and after the last survives whenever any reference has one. For
    /// "{Client}-{Matter}": Client "ACME" with Matter "7" gives "ACME-7", with Matter empty gives
    /// "ACME", and with Client empty gives "7".
    /// </summary>
    static string? Evaluate(IReadOnlyList<Piece> pieces, SourceRow row)
    {
        // A lone reference: its value as it stands.
        if (pieces is [{ Field: { } field } lone])
            return Read(row, field, lone.Part);

        var prefix = "";
        var literal = "";
        var values = new List<(string Between, string Value)>();
        foreach (var piece in pieces)
        {
            if (piece.Field is null)
            {
                literal += piece.Literal!;
                continue;
            }
            if (values.Count == 0)
                prefix = literal; // Text before the first reference always applies.
            values.Add((values.Count == 0 ? "" : literal, Read(row, piece.Field, piece.Part)));
            literal = "";
        }
        // With no reference holding a value, even the leading and trailing text is dropped, so the
        // next alternative gets its turn.
        var present = values.Where(part => part.Value.Length > 0).ToList();
        if (present.Count == 0)
            return "";
        // The first present value's own separator is never used, so a missing first field leaves
        // no dangling "-".
        var text = new StringBuilder(prefix).Append(present[0].Value);
        foreach (var (between, value) in present.Skip(1))
            text.Append(between).Append(value);
        // After the loop, literal holds the text following the last reference.
        return text.Append(literal).ToString();
    }

    /// <summary>A row's value in the form its reference asks for: "Client" the value as it stands, "Client:LookupId" a part of it - taken from the value itself, else from a field named "Client:LookupId".</summary>
    static string Read(SourceRow row, string field, string? part)
    {
        var value = Field(row, field);
        if (part is null)
            return SourceValue.Text(value);

        // The value itself may carry the part; else a field of that name holds it.
        var typed = SourceValue.Part(value, part);
        // The part is first taken from the value itself. "Client:LookupId" as a field name is only
        // the fallback.
        return typed is { Length: > 0 } ? typed : SourceValue.Text(Field(row, $"{field}:{part}"));
    }

    /// <summary>
    /// An exact key wins. Otherwise the first key differing only in case is used, and a missing
    /// field reads as null.
    /// </summary>
    static object? Field(SourceRow row, string field) =>
        row.Fields.TryGetValue(field, out var value) ? value
            : row.Fields.FirstOrDefault(pair => string.Equals(pair.Key, field, StringComparison.OrdinalIgnoreCase)).Value;

    static bool TryParse(string? text, out SourceExpression? expression, out string? problem)
    {
        expression = null;
        problem = null;
        if (string.IsNullOrWhiteSpace(text))
        {
            problem = "is empty.";
            return false;
        }
        var alternatives = new List<IReadOnlyList<Piece>>();
        // The split on | comes before braces are parsed, so a | inside braces also separates
        // alternatives.
        foreach (var raw in text.Split('|'))
        {
            // The first failing alternative's problem is reported. It is a fragment meant to
            // follow the setting's name.
            var pieces = ParseAlternative(raw.Trim(), out problem);
            if (pieces is null)
                return false;
            alternatives.Add(pieces);
        }
        expression = new SourceExpression(text.Trim(), alternatives);
        return true;
    }

    /// <summary>One alternative: a bare field name, else text with references inside braces, referenced values joined in order - empties dropped.</summary>
    static List<Piece>? ParseAlternative(string text, out string? problem)
    {
        problem = null;
        if (text.Length == 0)
        {
            problem = "has an empty alternative: each side of | names a field.";
            return null;
        }
        // No braces: the bare form, a single reference.
        if (!text.Contains('{') && !text.Contains('}'))
            return Reference(text, out problem) is { } bare ? [bare] : null;

        var pieces = new List<Piece>();
        var last = 0;
        while (last < text.Length)
        {
            var open = text.IndexOf('{', last);
            var stray = text.IndexOf('}', last);
            // A } reached before the next { has no opening brace.
            if (stray >= 0 && (open < 0 || stray < open))
            {
                problem = "has a } with no { before it: '" + text + "'.";
                return null;
            }
            if (open < 0)
            {
                pieces.Add(new Piece(null, null, text[last..]));
                break;
            }
            if (open > last)
                pieces.Add(new Piece(null, null, text[last..open]));
            var close = text.IndexOf('}', open);
            if (close < 0)
            {
                problem = "has a { with no }: '" + text + "'.";
                return null;
            }
            if (Reference(text[(open + 1)..close].Trim(), out problem) is not { } piece)
                return null;
            pieces.Add(piece);
            last = close + 1;
        }
        if (!pieces.Any(piece => piece.Field is not null))
        {
            problem = "names no field: '" + text + "'.";
            return null;
        }
        return pieces;
    }

    /// <summary>One reference, the field's value as the row holds it or a part of it: {Client} the display value, {Client:LookupId} the reference's key.</summary>
    static Piece? Reference(string text, out string? problem)
    {
        problem = null;
        var colon = text.IndexOf(':', StringComparison.Ordinal);
        // The split is at the first colon only. "a:b:c" leaves the part "b:c", which IsName
        // rejects.
        var (field, part) = colon < 0 ? (text, null) : (text[..colon], text[(colon + 1)..]);
        if (!IsName(field) || part is not null && !IsName(part))
        {
            problem = "is not a field name, or a field and its part (Client:LookupId): '" + text + "'.";
            return null;
        }
        return new Piece(field, part, "");
    }

    /// <summary>
    /// Names are 1 to 255 characters, starting with an ASCII letter or underscore.
    /// </summary>
    static bool IsName(string name) =>
        name.Length is > 0 and <= 255 && (char.IsAsciiLetter(name[0]) || name[0] == '_')
        && name.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_');

    /// <summary>One piece of an alternative: a field - and which of its values - for a value, or the literal text around them.</summary>
    sealed record Piece(string? Field, string? Part, string? Literal);
}
