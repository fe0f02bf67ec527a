using System.Collections.Generic;
using System.Linq;
using Lornetec.HttpListener.Create.Extensibility;

namespace Lornetec.HttpListener.Create.Services;

/// <summary>
/// What a source noticed on an item it could still import. One gist, however many times it is noticed:
/// notes group on exactly this, so the gist says what happened and never which file or how often.
/// </summary>
public sealed record ImportGist(string Kind, ImportConfidence Confidence, string One, string Many);

/// <summary>
/// The slips an import has noticed as it goes, grouped so however many times a slip recurs the
/// administrator is told of it once.
/// </summary>
public sealed class ImportGists
{
    const int ExcerptsShown = 5;

    /// <summary>The slips, each with how often it was noticed and up to a few of the raw scraps it came from.</summary>
    readonly Dictionary<ImportGist, (int Count, List<string> Excerpts)> _found = new();

    public void Add(ImportGist gist, string? excerpt = null, int count = 1)
    {
        // Gists group by record equality, so the same Kind, Confidence, One and Many share a
        // count. A first sighting starts at zero with no excerpts.
        var (seen, excerpts) = _found.GetValueOrDefault(gist, (0, new List<string>()));
        // Keeps at most five distinct excerpts. Each is shortened past 80 characters to its first
        // 77 plus an ellipsis, 78 in all.
        if (excerpt is { Length: > 0 } && !excerpts.Contains(excerpt) && excerpts.Count < ExcerptsShown)
            excerpts.Add(excerpt.Length <= 80 ? excerpt : excerpt[..77] + "…");

        // The count grows even when the excerpt is dropped, and one call may add several.
        _found[gist] = (seen + count, excerpts);
    }

    /// <summary>Whether anything worth saying was noticed at all, so the common clean import allocates nothing.</summary>
    public bool Any => _found.Count > 0;

    /// <summary>What was noticed, each as a note the administrator reads: singular when a kind occurred once, plural with the count when it recurred.</summary>
    public IEnumerable<ImportNote> Notes => _found.Select(found => new ImportNote
    {
        Kind = found.Key.Kind,
        Confidence = found.Key.Confidence,
        Text = found.Value.Count == 1 ? found.Key.One : string.Format(System.Globalization.CultureInfo.InvariantCulture, found.Key.Many, found.Value.Count),
        Excerpt = found.Value.Excerpts.Count == 0 ? null : string.Join("; ", found.Value.Excerpts),
    });
}
