using System.Globalization;
using System.Text.RegularExpressions;
using Lornetec.HttpListener.Create.Configuration;

namespace Lornetec.HttpListener.Create.Services;

/// <summary>
/// The name Save as… proposes: the template's name with the answers, matter and client filled
/// in, in the firm's pattern — and a headline, the first text answer on its own.
/// </summary>
public static partial class Filing
{
    /// <summary>The pattern used when none is set.</summary>
    public const string DefaultNamePattern = "{template} - {first answer}";

    /// <summary>The longest a file name's stem may be; the extension is never cut off.</summary>
    public const int MaxStem = 120;

    /// <summary>The mark that a token with no value leaves behind, taking its neighbouring separators with it.</summary>
    private const string Gone = "\0";

    /// <summary>
    /// The '\0' is listed so this trim also takes any Gone mark left at either end, along with the
    /// same separators the two patterns below remove.
    /// </summary>
    private static readonly char[] Separators = ['\0', ' ', '-', '–', '_', ','];

    /// <summary>
    /// The tokens the pattern may name; `{date}` is written as yyyy-MM-dd.
    /// </summary>
    public static readonly IReadOnlyList<string> NameTokens =
        ["template", "matter", "client", "first answer", "date"];

    /// <summary>
    /// The answer a name pattern reaches as `{first answer}`: the first answer, in field order,
    /// to a field that is required, is a text field and has no binding. Null when there is none.
    /// </summary>
    public static string? Headline(
        Template template,
        IReadOnlyDictionary<string, string> answers)
    {
        // Answers are trimmed first, so a missing, null or whitespace-only answer is skipped and
        // the next qualifying field is tried.
        return template.Fields
            .Where(field => field.Required && field.Type == "text" && field.Binding == null)
            .Select(field => answers.TryGetValue(field.Id, out var answer) ? answer?.Trim() : null)
            .FirstOrDefault(value => !string.IsNullOrEmpty(value));
    }

    /// <summary>
    /// The suggestion: the pattern with its tokens filled in; a token with no value takes its
    /// separators with it, and an empty result falls back to the template's name.
    /// </summary>
    public static string Suggested(NameParts parts, string pattern)
    {
        // A token with no value, including an unknown token or an empty "{}", becomes the Gone
        // mark instead of vanishing, so its separators can be found and removed next.
        var text = Token().Replace(
            string.IsNullOrWhiteSpace(pattern) ? DefaultNamePattern : pattern,
            match => ResolveToken(parts, match.Groups["token"].Value) is { Length: > 0 } value
                ? value.Trim()
                : Gone);

        // Order matters: first each Gone mark takes the separators just before it, then a Gone
        // mark left at the very start takes the separators after it, then the remaining marks go.
        // With no matter, "A - {matter} - B" gives "A - B" and "{matter} - B" gives "B".
        text = EmptyAfterSeparator().Replace(EmptyBeforeSeparator().Replace(text, ""), "").Replace(Gone, "");
        text = text.Trim(Separators);

        // When every token was empty, the template's name is used, so the result is never empty
        // unless that name is.
        return text.Length > 0 ? text : parts.Template;
    }

    /// <summary>The tokens a custom pattern names that are not among <see cref="NameTokens"/>.</summary>
    public static IReadOnlyList<string> UnknownTokens(string pattern)
    {
        var tokens = new List<string>();
        // Tokens match case-insensitively and ignoring surrounding spaces, as ResolveToken does,
        // but are returned as written, duplicates included.
        tokens.AddRange(Token().Matches(pattern).Select(match => match.Groups["token"].Value)
            .Where(token => !NameTokens.Contains(token.Trim().ToLowerInvariant())));

        return tokens.AsReadOnly();
    }

    /// <summary>
    /// The file name to hand to the download: at most 120 text elements before the name's own extension.
    /// </summary>
    public static string FilingName(string name) => Capped(name);

    /// <summary>
    /// The stem of a file name: what is left once the extension is taken off.
    /// </summary>
    internal static string StemOf(string name)
    {
        var extension = Path.GetExtension(name);
        // A name with no extension has an empty extension, so the whole name is the stem.
        return name[..^extension.Length];
    }

    /// <summary>At most 120 text elements before the extension, with trailing spaces, dots and dashes trimmed off the cut.</summary>
    private static string Capped(string name)
    {
        // Counting text elements keeps the cut from splitting a surrogate pair or combining
        // sequence.
        var info = new StringInfo(StemOf(name));
        if (info.LengthInTextElements <= MaxStem)
        {
            return name;
        }
        // A 130-element stem with ".docx" keeps its first 120 elements, then the trim may shorten
        // it further, and ".docx" goes back on.
        return info.SubstringByTextElements(0, MaxStem).TrimEnd(' ', '.', '-') + Path.GetExtension(name);
    }

    [GeneratedRegex(@"\{(?<token>[^{}]*)\}", RegexOptions.CultureInvariant)]
    private static partial Regex Token();

    [GeneratedRegex(@"[\s\-–_,]+\u0000", RegexOptions.CultureInvariant)]
    private static partial Regex EmptyBeforeSeparator();

    [GeneratedRegex(@"^\u0000[\s\-–_,]+", RegexOptions.CultureInvariant)]
    private static partial Regex EmptyAfterSeparator();

    /// <summary>
    /// Trimmed and lower-cased, so "{ Matter }" resolves like "{matter}"; an unknown token gives
    /// null and is dropped like an empty one.
    /// </summary>
    private static string? ResolveToken(NameParts parts, string token) => token.Trim().ToLowerInvariant() switch
    {
        "template" => parts.Template,
        "matter" => parts.Matter,
        "client" => parts.Client,
        "first answer" => parts.FirstAnswer,
        "date" => parts.Date?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
        _ => null,
    };
}
