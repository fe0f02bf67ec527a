using System.Text.Json;
using Lornetec.HttpListener.Create.Models;
using Microsoft.Extensions.Logging;

namespace Lornetec.HttpListener.Create.Services;

/// <summary>The templates the service remembers as tried before, kept in a JSON file so the
/// dashboard's checkboxes carry over.</summary>
public sealed class FavouriteStore(string path)
{
    /// <summary>How many ids the file may carry.</summary>
    public const int MaxCount = 500;

    /// <summary>How long an id may be.</summary>
    public const int MaxIdLength = 200;

    private readonly string _path = path;
    private readonly Lock _shownLock = new();
    private IReadOnlyList<string>? _shown;

    /// <summary>Where the file lives.</summary>
    public string FilePath { get => _path; }

    /// <summary>The ids on the file now. The empty list when there is no file; an unreadable one
    /// counts as empty, and nothing is deleted, overwritten or rewritten to the error.</summary>
    public IReadOnlyList<string> List()
    {
        using (_shownLock.EnterScope())
        {
            // An unreadable file leaves no baseline, so the next save writes the form's list as it
            // is rather than merging against a guess.
            _shown = Read();
            return _shown ?? [];
        }
    }

    /// <summary>Merge the form's list over the file's and write the result.</summary>
    /// <remarks>
    /// Another listener may be saving over the same file at the same moment, and the dashboard
    /// sends whole lists rather than one change. So a save begins from the list this instance
    /// last reported (through `List` or `Save`), folds in what is on the file now, and takes the
    /// form's answer for what the form answered about:
    ///
    /// - an id this instance had reported before, that the form now leaves out, is taken
    ///   as unchecked (leaving it out is how the dashboard's check boxes say "off");
    ///
    /// - an id on the file that this instance knew nothing about is kept;
    ///
    /// - an id the form keeps but that was removed from the file since it was reported is dropped.
    ///
    /// Where nothing was reported yet, or the file cannot be read, the form's list is written as
    /// it is. The read and the write run under the file's lock (`StoreLock`).
    /// </remarks>
    public IReadOnlyList<string> Save(IEnumerable<string> templateIds)
    {
        var proposed = Clean(templateIds);
        using (_shownLock.EnterScope())
        {
            var saved = StoreLock.With(_path, () =>
            {
                IReadOnlyList<string> chosen;
                if (_shown is not null && Read() is { } current)
                {
                    chosen = Merge(_shown, current, proposed);
                }
                else
                {
                    chosen = proposed;
                }
                AtomicFile.WriteAllText(_path, JsonSerializer.Serialize(new StoredFavourites { TemplateIds = chosen }, CreateJson.Options));
                return chosen;
            });
            // The written list becomes the baseline for the next merge, even when it was the
            // form's list written unmerged.
            _shown = saved;
            return saved;
        }
    }

    /// <summary>Pure, so the rule has a direct test.</summary>
    internal static IReadOnlyList<string> Merge(IReadOnlyList<string> shown, IReadOnlyList<string> current, IReadOnlyList<string> proposed)
    {
        var was = shown.ToHashSet(StringComparer.Ordinal);
        var now = current.ToHashSet(StringComparer.Ordinal);
        var asked = proposed.ToHashSet(StringComparer.Ordinal);
        // Example: shown [a,b], file now [a,c] and form [a,b,d] give [a,d,c]. b was removed from
        // the file since it was shown, d is new from the form, and c was added by another
        // instance.
        var changed = proposed
            .Where(id => !was.Contains(id) || now.Contains(id))
            .Concat(current.Where(id => !was.Contains(id) && !asked.Contains(id)));
        // Cleaning again caps the result. The form's ids come first, so the cap drops file-only
        // ids before the form's.
        return Clean(changed);
    }

    /// <summary>Null when the file cannot be read; the caller decides what an unreadable file
    /// means for a write.</summary>
    private IReadOnlyList<string>? Read()
    {
        try
        {
            if (!File.Exists(_path))
            {
                // A missing file is an empty list, not a read failure, so a first save after it
                // still merges.
                return [];
            }
            var stored = JsonSerializer.Deserialize<StoredFavourites>(AtomicFile.ReadAllText(_path), CreateJson.Stored);
            // A file holding the JSON literal null deserialises to null and reads as empty.
            return stored is not null ? Clean(stored.TemplateIds) : [];
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            // Exceptions of other types propagate to the caller.
            return null;
        }
    }

    /// <summary>One cleaning rule for both reading and writing: non-empty strings, whole ids
    /// rather than padded or multi-line ones, distinct, and no more than the store admits.</summary>
    private static IReadOnlyList<string> Clean(IEnumerable<string> ids)
    {
        // Null entries are dropped, and the cap comes after de-duplication, so it counts distinct
        // valid ids.
        return [.. ids.OfType<string>()
                      .Where(IsTemplateId)
                      .Distinct(StringComparer.Ordinal)
                      .Take(MaxCount)];
    }

    internal static bool IsTemplateId(string id)
    {
        return id.Length is > 0 and <= MaxIdLength && id.Trim() == id && id is not ("." or "..") && !id.Any(c => char.IsControl(c) || c is '/' or '\\' or ':');
    }

    /// <summary>An object rather than the list alone, so the file can carry more later without
    /// a migration. Every property required, so a file without the list fails to parse rather
    /// than reading as an empty list a save would then write.</summary>
    private sealed class StoredFavourites
    {
        public required IReadOnlyList<string> TemplateIds { get; init; }
    }
}
