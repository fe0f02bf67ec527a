using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Lornetec.HttpListener.Create.Telemetry;

/// <summary>Removes account data from support output where it would identify the reporter.</summary>
public sealed partial class SupportRedactor
{
    public const int MinimumKnownLength = 4;

    // Directories whose sub-levels are common folder names rather than user or installation
    // identifiers.
    static readonly string[] KeptRoots = {"ProgramData", "Program Files", "Program Files (x86)", "Windows"};

    /// <summary>
    /// Every placeholder is keyed by this secret. Two redactors given the same secret produce the
    /// same placeholders for the same input.
    /// </summary>
    private readonly byte[] _secret;

    // An absent secret yields a fresh key, so placeholders are consistent within this
    // process but keyed to nothing an operator could search a bundle for afterwards.
    public SupportRedactor(IEnumerable<string> known, byte[]? secret = null)
    {
        _secret = secret ?? RandomNumberGenerator.GetBytes(32);

        // Keyed by the leading word, so a matching value is examined only where one could
        // begin rather than against every name at every position.
        foreach (var name in known)
        {
            var trimmed = Trimmed(name);
            if (trimmed is null) continue;
            var first = FirstWord().Match(trimmed);
            if (!first.Success || first.Index != 0) continue;

            // The dictionary compares ordinally, so keys are lowercased here and the lookup in
            // Known lowercases too.
            var lead = first.Value.ToLowerInvariant();
            if (!_known.TryGetValue(lead, out var bucket))
                _known[lead] = bucket = [];
            if (!bucket.Contains(trimmed, StringComparer.OrdinalIgnoreCase))
                bucket.Add(trimmed);
        }
        // Longest first, so "Anna Bergström" is tried before "Anna Berg" under the same "anna"
        // key.
        foreach (var bucket in _known.Values)
            bucket.Sort((a, b) => b.Length.CompareTo(a.Length));
    }

    /// <summary>
    /// Field initialisers run before the constructor body, so this is ready when the constructor
    /// fills it.
    /// </summary>
    private readonly Dictionary<string, List<string>> _known = new(StringComparer.Ordinal);

    private const string PathStart = @"(?:\\\\|[A-Za-z]:[\\/])";

    // A path ends where the next begins, so two adjacent paths stay two separate matches.
    private const string NotAnotherPath = @"(?![A-Za-z]:[\\/]|\\\\)";

    public string Redact(string? text)
    {
        if (String.IsNullOrEmpty(text))
            return text!;

        // Order matters: JWTs go before the bearer rule, and secret values go before addresses, so
        // a token inside a query string is already a placeholder by the time the address is
        // hashed.
        // Decoding comes first, so an escaped "%40" is read as "@" and the decoded text is still
        // checked by every rule. A plain address keeps its escapes, so an escaped space does not
        // end it before it is hashed.
        text = PercentEncoded().Replace(text, m => m.Value.Contains("://") ? m.Value : Uri.UnescapeDataString(m.Value));
        text = Jwt().Replace(text, "<token>");
        text = Bearer().Replace(text, "Bearer <token>");
        // The key and its separator survive and only the value is replaced. An auth scheme word is
        // counted as part of the value.
        text = SecretValue().Replace(text, m => $"{m.Groups["key"].Value}<token>");
        text = Url().Replace(text, Address);
        text = Email().Replace(text, m => Mark("email", m.Value));
        text = WindowsPath().Replace(text, m =>
            $"{m.Groups["q"].Value}{LocalPath(m.Groups["path"].Value)}{m.Groups["q"].Value}");
        // This catches profile names in paths the path pattern missed. The lookahead skips a
        // "<user>" that is already there.
        text = ProfileName().Replace(text, "<user>");
        text = Known(text);
        // The lookbehind excludes ':', so the hash inside a "<kind:…>" placeholder is never taken
        // for an opaque token.
        return Opaque().Replace(text, "<token>");
    }

    // Held to one line at a time: a whole log or document is never in memory at once.
    public void Redact(TextReader source, TextWriter target)
    {
        // ReadLine strips the line ending and WriteLine writes the writer's own NewLine. A value
        // split across two lines is never matched.
        while (source.ReadLine() is { } line)
            target.WriteLine(Redact(line));
    }

    private string Mark(string what, string raw) =>
        $"<{what}:{TelemetrySanitiser.Hash(_secret, what, raw.ToLowerInvariant())}>";

    // The address is what is replaced; punctuation of the sentence around it survives.
    private string Address(Match match)
    {
        var (url, trailing) = Untrail(match.Value);
        var parsed = UrlParts().Match(url);
        if (!parsed.Success)
            return Mark("url", url) + trailing;

        var scheme = parsed.Groups["scheme"].Value;
        var host = parsed.Groups["host"].Value;
        var rest = parsed.Groups["rest"].Value;

        // A file address is a local path and is treated as one.
        if (scheme.StartsWith("file", StringComparison.OrdinalIgnoreCase))
            return scheme + LocalPath(url[scheme.Length..]) + trailing;

        // Any user-info before '@' is not captured by UrlParts, so credentials never reach the
        // output.
        var origin = scheme + host + parsed.Groups["port"].Value;
        if (IsLoopback(host))
        {
            // A loopback address names no one, so its route and parameter names stay; only
            // the parameter values are replaced.
            return origin + QueryValue().Replace(rest, v => $"{v.Groups["name"].Value}=<value>") + trailing;
        }

        // Off the local host the origin stays and everything after it is hashed.
        return origin + (rest is "" or "/" ? rest : "/" + Mark("path", rest)) + trailing;
    }

    private static bool IsLoopback(string host) =>
        host.Equals("localhost", StringComparison.OrdinalIgnoreCase) || host is "127.0.0.1" or "[::1]";

    // An address inside prose is followed by punctuation belonging to the sentence.
    private static (string Url, string Trailing) Untrail(string url)
    {
        var end = url.Length;
        while (end > 0 && ".,;:!?)]}'".Contains(url[end - 1]))
            end--;
        return (url[..end], url[end..]);
    }

    private string LocalPath(string path)
    {
        // For example, "\\srv\share\x" becomes "\\srv\" plus the hash of "share\x". A bare "\\srv"
        // or "\\srv\" is returned unchanged.
        if (path.StartsWith(@"\\", StringComparison.Ordinal))
        {
            // A network path keeps its host; the share and everything beneath it are hashed.
            var slash = path.IndexOf('\\', 2);
            return slash < 0 || slash == path.Length - 1
                ? path
                : path[..(slash + 1)] + Mark("path", path[(slash + 1)..]);
        }

        // The character after the drive colon sets the separator, so every level is rejoined with
        // it, even when the input mixed '\' and '/'.
        var separator = path.Length > 2 ? path[2] : '\\';
        var levels = path.Split('\\', '/');
        var user = levels.Length > 2
                   && (levels[1].Equals("Users", StringComparison.OrdinalIgnoreCase)
                       || levels[1].Equals("Documents and Settings", StringComparison.OrdinalIgnoreCase))
                   && levels[2].Length > 0;

        // A public profile is common across people, so neither its name nor the structure
        // beneath it identifies anyone.
        var common = user && levels[2].Equals("Public", StringComparison.OrdinalIgnoreCase);
        if (user && !common)
            levels[2] = "<user>";

        // Beneath a profile the levels that matter start after the user name, elsewhere
        // after the drive.
        var root = user ? 3 : 1;
        // If nothing is left below the root, the path is rejoined as it is, so "C:\Users\alice\"
        // becomes "C:\Users\<user>\". Past this check a profile path has at least four levels, so
        // levels[3] exists.
        if (levels.Length <= root || levels.Skip(root).All(String.IsNullOrEmpty))
            return String.Join(separator, levels);

        // Below AppData, a public profile or a system directory the subtree is made of
        // common folder names and stays legible; anywhere else it is hashed.
        var inRoaming = user ? common || levels[3].Equals("AppData", StringComparison.OrdinalIgnoreCase)
                              : KeptRoots.Contains(levels[1], StringComparer.OrdinalIgnoreCase);
        // For example, "C:\Users\bob\Desktop\x.txt" becomes "C:\Users\<user>\" followed by the
        // hash of "Desktop\x.txt".
        return inRoaming
            ? String.Join(separator, levels)
            : $"{String.Join(separator, levels[..root])}{separator}{Mark("path", String.Join(separator, levels[root..]))}";
    }

    // One pass, so a substituted value cannot take part in a later match.
    private string Known(string text)
    {
        if (_known.Count == 0)
            return text;
        // The builder is created only on the first hit. Text with no known name comes back as the
        // same string.
        StringBuilder? output = null;
        var copied = 0; // End of the text already copied to the output.

        for (var word = Word().Match(text); word.Success; word = word.NextMatch())
        {
            if (word.Index < copied || !_known.TryGetValue(word.Value.ToLowerInvariant(), out var names))
                continue; // Within the name just replaced, or not the leading word of any known name.

            foreach (var name in names) // Longest first, so a longer name takes precedence.
            {
                var end = word.Index + name.Length;
                if (end > text.Length ||
                    String.Compare(text, word.Index, name, 0, name.Length, StringComparison.OrdinalIgnoreCase) != 0)
                    continue;

                (output ??= new StringBuilder(text.Length))
                    .Append(text, copied, word.Index - copied)
                    .Append(Mark("name", name));
                copied = end;
                break;
            }
        }
        // Copies whatever follows the last replaced name.
        return output is null ? text : output.Append(text, copied, text.Length - copied).ToString();
    }

    // A name too short to stand for anyone would match ordinary text. The first character
    // that could begin a word is where the name begins.
    private static string? Trimmed(string name)
    {
        var text = name?.Trim();
        if (String.IsNullOrEmpty(text))
            return null;
        var start = 0;
        // Leading punctuation is dropped before the length check, so "'Jo" becomes "Jo" and is
        // rejected as too short.
        while (start < text.Length && !Char.IsLetterOrDigit(text[start]))
            start++;
        text = text[start..];
        return text.Length < MinimumKnownLength ? null : text;
    }

    // Three dot-separated segments whose header begins with an encoded brace.
    [GeneratedRegex(@"\beyJ[A-Za-z0-9_-]{4,}\.[A-Za-z0-9_-]{4,}\.[A-Za-z0-9_-]*")]
    private static partial Regex Jwt();

    [GeneratedRegex(@"(?i)\bBearer\s+[A-Za-z0-9._~+/=-]{8,}")]
    private static partial Regex Bearer();

    // Only a key that can hold a secret, so ordinary fields are left legible.
    [GeneratedRegex(@"(?i)(?<key>\b[\w.-]*" +
                    @"(?:token|secret|password|passwd|pwd|apikey|api[_-]key|productkey|product[_-]key|licen[cs]e[_-]?key|authorization|assertion|code[_-]verifier)" +
                    @"[\w.-]*""?\s*[:=]\s*""?)" +
                    @"(?<value>(?:(?:Basic|Bearer|Negotiate|NTLM)\s+)?[^\s""',;&<]+)")]
    private static partial Regex SecretValue();

    [GeneratedRegex(@"(?i)\b(?:[a-z][a-z0-9+.-]*://|file:/{1,2})(?:[^\s""<>]|<token>)+")]
    private static partial Regex Url();

    // A quoted path runs to its closing quote; an unquoted one stops at characters a path
    // cannot hold.
    [GeneratedRegex(@"(?<q>"")(?<path>" + PathStart + @"(?:" + NotAnotherPath + @"[^""\r\n])*)""" +
                    @"|(?<q>')(?<path>" + PathStart + @"(?:" + NotAnotherPath + @"[^\r\n])*?)'(?!\w)" +
                    @"|(?<path>(?:\\\\[^\\/\s""<>|:*?]+|(?<![\w/])[A-Za-z]:[\\/])(?:" + NotAnotherPath +
                    @"[^\r\n""<>|:*?;\t])*)")]
    private static partial Regex WindowsPath();

    // A run of non-space text holding at least one percent escape.
    [GeneratedRegex(@"[^\s""<>%]*(?:%[0-9A-Fa-f]{2}[^\s""<>%]*)+")]
    private static partial Regex PercentEncoded();

    [GeneratedRegex(@"^(?<scheme>[A-Za-z][A-Za-z0-9+.-]*:/{1,3})(?:[^@/?#]*@)?(?<host>\[[^\]]*\]|[^/?#:]*)(?<port>:\d+)?(?<rest>.*)$")]
    private static partial Regex UrlParts();

    [GeneratedRegex(@"(?<name>[^?&=#\s]+)=[^&#\s]*")]
    private static partial Regex QueryValue();

    // A minus sign is valid inside a domain, so it is taken as part of the host.
    [GeneratedRegex(@"(?<![\w%+-])[\w%+-][\w.%+'-]*@[\w-]+(?:\.[\w-]+)*\.\p{L}{2,}")]
    private static partial Regex Email();

    // The profile directory after Users or Documents and Settings, unless already replaced.
    [GeneratedRegex(@"(?i)(?<=[\\/](?:Users|Documents and Settings)[\\/])" +
                    @"(?!<user>)[^\\/\r\n""<>|:*?]+")]
    private static partial Regex ProfileName();

    // A long run of token characters holding both a digit and a letter, so ordinary words
    // are left alone.
    [GeneratedRegex(@"(?<![A-Za-z0-9+/_:-])(?!/)(?=[A-Za-z0-9+/_-]*[0-9])(?=[A-Za-z0-9+/_-]*[A-Za-z])" +
                    @"[A-Za-z0-9+/_-]{40,}={0,2}(?![A-Za-z0-9+/_=-])")]
    private static partial Regex Opaque();

    [GeneratedRegex(@"[\p{L}\p{N}]+")]
    private static partial Regex Word();

    // The leading word of a name.
    [GeneratedRegex(@"^[\p{L}\p{N}]+")]
    private static partial Regex FirstWord();
}
