using System.Text;

namespace Lornetec.HttpListener.Create.Services;

/// <summary>
/// A Word field's code read into its parts: the field keyword, its arguments in order and its switches
/// (<c>\@ "d MMMM yyyy"</c>, <c>\* MERGEFORMAT</c>, <c>\d "default"</c>). Quoted text is one argument without its quotes;
/// <c>\"</c> and <c>\\</c> inside quotes stand for a quote and a backslash.
/// </summary>
public sealed class FieldInstruction
{
    private readonly IReadOnlyList<string> _arguments;
    private readonly IReadOnlyList<(char Name, string Value)> _switches;

    private FieldInstruction(string text, string rawKind, IReadOnlyList<string> arguments, IReadOnlyList<(char, string)> switches)
    {
        Text = text;
        RawKind = rawKind;
        _arguments = arguments;
        _switches = switches;
    }

    /// <summary>The whole field code as written.</summary>
    public string Text { get; }

    /// <summary>The first word as written: the keyword, or a bookmark's name where the code is only that.</summary>
    public string RawKind { get; }

    /// <summary>The keyword in capitals.</summary>
    public string Kind => RawKind.ToUpperInvariant();

    /// <summary>The arguments after the keyword, switches aside, in order.</summary>
    public IReadOnlyList<string> Arguments => _arguments;

    /// <summary>The argument at <paramref name="index"/> after the keyword, switches aside; null when there is none.</summary>
    public string? Argument(int index) => index < _arguments.Count ? _arguments[index] : null;

    /// <summary>The text given to a switch (empty for a switch that takes none); null when the code has no such switch.
    /// Letters match either case.</summary>
    public string? Switch(char name) =>
        _switches.Where(each => char.ToUpperInvariant(each.Name) == char.ToUpperInvariant(name)).Select(each => each.Value).FirstOrDefault();

    public static FieldInstruction Parse(string code)
    {
        var tokens = new List<(string Text, bool Switch)>();
        int i = 0;
        while (i < code.Length)
        {
            if (char.IsWhiteSpace(code[i]))
            {
                i++;
            }
            else if (code[i] == '"')
            {
                var quoted = new StringBuilder();
                i++;
                while (i < code.Length && code[i] != '"')
                {
                    if (code[i] == '\\' && i + 1 < code.Length && code[i + 1] is '"' or '\\')
                    {
                        i++;
                    }
                    quoted.Append(code[i++]);
                }
                i++;
                tokens.Add((quoted.ToString(), false));
            }
            else if (code[i] == '\\' && i + 1 < code.Length)
            {
                tokens.Add((code[i + 1].ToString(), true));
                i += 2;
            }
            else
            {
                int start = i;
                while (i < code.Length && !char.IsWhiteSpace(code[i]) && code[i] != '"' && code[i] != '\\')
                {
                    i++;
                }
                tokens.Add((code[start..i], false));
            }
        }

        var rawKind = tokens.Count > 0 && !tokens[0].Switch ? tokens[0].Text : string.Empty;
        var arguments = new List<string>();
        var switches = new List<(char, string)>();
        for (int t = rawKind.Length > 0 ? 1 : 0; t < tokens.Count; t++)
        {
            if (!tokens[t].Switch)
            {
                arguments.Add(tokens[t].Text);
                continue;
            }
            // A switch's text is the token after it, unless that is another switch.
            var name = tokens[t].Text[0];
            var value = string.Empty;
            if (t + 1 < tokens.Count && !tokens[t + 1].Switch)
            {
                value = tokens[++t].Text;
            }
            switches.Add((name, value));
        }
        return new FieldInstruction(code, rawKind, arguments, switches);
    }
}
