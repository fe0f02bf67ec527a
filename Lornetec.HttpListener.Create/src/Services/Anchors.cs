using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Lornetec.Docx.Format;

namespace Lornetec.HttpListener.Create.Services;

/// <summary>
/// The content-control tag of a region: <c>dc-region:{templateId}:{path}</c>.
/// </summary>
public static partial class RegionTag
{
    public const string Prefix = "dc-region:";

    public static string Of(string templateId, string path) => Prefix + templateId + ":" + path;

    public static (string TemplateId, string Path)? Parse(string? tag)
    {
        if (tag == null || !tag.StartsWith(Prefix, StringComparison.Ordinal))
        {
            return null;
        }
        var rest = tag[Prefix.Length..];
        var colon = rest.IndexOf(':', StringComparison.Ordinal);
        // Both sides must be non-empty. "dc-region:t1:intro#a" gives ("t1", "intro#a"), and
        // "dc-region::x" gives null. The split is at the first colon, so a path may contain colons
        // but a template id may not.
        return colon > 0 && colon < rest.Length - 1 ? (rest[..colon], rest[(colon + 1)..]) : null;
    }

    /// <summary>
    /// The id must start with a letter. Hyphens only join groups, so a leading, trailing or doubled
    /// hyphen fails, and an id never contains ':' or '#'.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex("^[a-z][a-z0-9]*(-[a-z0-9]+)*$")]
    private static partial System.Text.RegularExpressions.Regex IdPattern();

    /// <summary>True for a well-formed bare id: lowercase slug, ≤ 40 characters.</summary>
    public static bool IsId(string? id) => id != null && id.Length <= 40 && IdPattern().IsMatch(id);
}

/// <summary>
/// A region's logic path (<c>definition.md</c>, <em>Content regions &amp; the region
/// tree</em>): <c>{regionId}</c>, or <c>{regionId}#{itemId}</c> for an entry of a list
/// region or the cell of a row region.
/// </summary>
public static class LogicPath
{
    public const char ItemSeparator = '#';

    public static string Of(string id, string? item) => item == null ? id : id + ItemSeparator + item;

    public static (string Head, string? Item) Split(string path)
    {
        var separator = path.IndexOf(ItemSeparator, StringComparison.Ordinal);
        // The split is at the first '#', so an item may itself contain '#'.
        return separator < 0 ? (path, null) : (path[..separator], path[(separator + 1)..]);
    }

    /// <summary>The address of a slot inside a clause: <c>{clauseId}:{slotId}</c>.</summary>
    public static string ClauseSlot(string clauseId, string slotId) => clauseId + ":" + slotId;

    // A clause's child region, addressed under the clause node: `clause:{clauseId}`
    // — the clause in the document and the region in the tree are one thing,
    // so its edit tracking and feedback target it like any other region.
    public static string Clause(string clauseId) => "clause:" + clauseId;

    public static bool IsClause(string path) => path.StartsWith(Clause(string.Empty), StringComparison.Ordinal);

    /// <summary>
    /// Any colon counts, so a Clause path like "clause:x" also satisfies this.
    /// </summary>
    public static bool IsClauseSlot(string path) => path.Contains(':', StringComparison.Ordinal);
}

/// <summary>
/// The clause content-control tag: <c>dc-clause:{clauseId}:{version}</c> —
/// which definition a clause's text is, and at which of its versions.
/// </summary>
public static class ClauseTag
{
    public const string Prefix = "dc-clause:";

    public static string Of(string clauseId, int version) => Prefix + clauseId + ":" + version.ToString(CultureInfo.InvariantCulture);

    public static (string Id, int Version)? Parse(string? tag)
    {
        if (tag == null || !tag.StartsWith(Prefix, StringComparison.Ordinal))
        {
            return null;
        }
        var rest = tag[Prefix.Length..];
        // The version is the last segment, so a clause id may contain colons. NumberStyles.None
        // allows digits only, with no sign or spaces, and an overflowing version fails the parse.
        // "dc-clause:nda:3" gives ("nda", 3).
        var colon = rest.LastIndexOf(':');
        return colon > 0 && int.TryParse(rest[(colon + 1)..], NumberStyles.None, CultureInfo.InvariantCulture, out var version)
            ? (rest[..colon], version) : null;
    }
}

/// <summary>
/// A region's bookmark anchor (<c>definition.md</c>, <em>Bookmark anchors</em>): the
/// <c>_dcr_</c> name that marks its first output location in the rendered document —
/// deterministic, so it is never stored.
/// </summary>
public static class Anchor
{
    public const string Prefix = "_dcr_";

    /// <summary><c>_dcr_</c> + the sanitized id (alphanumeric, max 24) + <c>_</c> + the first
    /// 8 hex of SHA-256 over <c>"{templateId}:{id}"</c>.</summary>
    public static string Name(string templateId, string runId)
    {
        // Every character other than an ASCII letter or digit becomes '_', so "intro-text" gives
        // "intro_text". The name is at most 5 + 24 + 1 + 8 = 38 characters.
        var sanitized = new string(runId.Select(character => char.IsAsciiLetterOrDigit(character) ? character : '_').ToArray());
        if (sanitized.Length > 24)
        {
            sanitized = sanitized[..24];
        }
        // The hash covers the full, unsanitized id, so ids that differ only in punctuation or past
        // 24 characters still usually get different names.
        var hash = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(templateId + ":" + runId)))[..8];
        return Prefix + sanitized + "_" + hash;
    }
}

/// <summary>
/// A region's made text — its rendering with blanks elided — as a short digest
/// (<see cref="RegionText.MadeDigest"/>): a stateless addressing key for a rendered element,
/// so a policy finding can name the element that violates.
/// </summary>
public static class RegionText
{
    /// <summary>A stateless addressing key for made text: the digest of its words and
    /// numerals, 16 lower-case hex — FNV-1a over the lower-cased letters and digits.</summary>
    public static string MadeDigest(string text)
    {
        var kept = new StringBuilder();
        // Text is lower-cased before filtering. Runes keep surrogate pairs whole. Spaces and
        // punctuation drop out, so "Net 30 days." and "net30days" share a digest.
        foreach (var rune in text.ToLowerInvariant().EnumerateRunes())
        {
            if (Rune.IsLetter(rune) || Rune.IsNumber(rune))
            {
                kept.Append(rune.ToString());
            }
        }
        // These are the 64-bit FNV-1a offset basis and prime. Hashing runs over UTF-16 chars, not
        // bytes, and the multiply wraps modulo 2^64 in the default unchecked context.
        var hash = 14695981039346656037ul;
        foreach (var c in kept.ToString())
        {
            hash = (hash ^ c) * 1099511628211ul;
        }
        // "x16" zero-pads, so the key is always 16 characters.
        return hash.ToString("x16", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// The made text of every content control in the body, keyed by its addressing path
    /// (<see cref="MadeDigest"/>). Paths not wanted are skipped; duplicate paths are
    /// dropped because such a document has no identity to keep. The layout service
    /// addresses its rendering of each of these blocks by the same path.
    /// </summary>
    public static IReadOnlyDictionary<string, string> Made(
        WordprocessingDocument document, string templateId, IEnumerable<string> paths)
    {
        var wanted = paths.ToHashSet(StringComparer.Ordinal);
        // A document with no body gives an empty dictionary.
        return (document.MainDocumentPart?.Document?.Body?.Descendants<SdtElement>()
            ?? Array.Empty<SdtElement>())
            .Select(control => (path: PathOf(control, templateId), control))
            .Where(each => each.path != null && wanted.Contains(each.path!))
            .GroupBy(each => each.path!, StringComparer.Ordinal)
            .Where(group => group.Count() == 1)
            .ToDictionary(group => group.Key, group => MadeDigest(TextOf(group.Single().control)),
                StringComparer.Ordinal);
    }

    private static string? PathOf(SdtElement control, string templateId)
    {
        var tag = control.SdtProperties?.GetFirstChild<Tag>()?.Val?.Value;
        if (RegionTag.Parse(tag) is { } parsed)
        {
            // A region tag from another template gives no path.
            return parsed.TemplateId == templateId ? parsed.Path : null;
        }
        // Clause controls are keyed by clause id alone, whatever their version or template.
        return ClauseTag.Parse(tag) is { } clause ? LogicPath.Clause(clause.Id) : null;
    }

    private static string TextOf(SdtElement control)
    {
        var texts = control.Descendants<Text>().Where(text => !Embedded(text));
        // Runs are joined without separators. The digest ignores whitespace anyway, and document
        // order is kept.
        return string.Concat(texts.Select(text => text.Text));
        // Text inside a textbox, a fallback rendition or a nested control still showing its
        // placeholder is not the block's own made text.
        bool Embedded(Text text) => text.Ancestors().Any(ancestor =>
            ancestor is TextBoxContent or AlternateContentFallback
            || (ancestor is SdtElement other && other != control
                && other.SdtProperties?.GetFirstChild<ShowingPlaceholder>() != null));
    }
}
