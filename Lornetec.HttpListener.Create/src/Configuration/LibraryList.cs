namespace Lornetec.HttpListener.Create.Configuration;

/// <summary>The template libraries the firm lists in its settings, as entries: the one the
/// <c>templateLibrary</c> setting names first and marked primary, then the others in the firm's order.</summary>
public static class LibraryList
{
    /// <summary>The firm's libraries; only the settings' own library when the firm lists none.</summary>
    public static IReadOnlyList<LibraryEntry> Of(ICreateSettings settings)
    {
        var own = settings.Get("templateLibrary")?.Trim() ?? string.Empty;
        var listed = settings.Firm?.Libraries ?? [];
        var primary = listed.FirstOrDefault(library => SameLocation(library.Location, own));
        var entries = new List<LibraryEntry>
        {
            new("primary", own, primary?.Name, primary?.Connection, Primary: true, Desktop: null, primary?.LibraryId),
        };
        entries.AddRange(listed.Where(library => !ReferenceEquals(library, primary))
            .Select(library => new LibraryEntry(library.Id, library.Location, library.Name, library.Connection, Primary: false, Desktop: null, library.LibraryId)));
        return entries;
    }

    /// <summary>Whether two locations name the same place: letter case, the kind of slash and a trailing slash aside.</summary>
    public static bool SameLocation(string? one, string? other) =>
        string.Equals(Normal(one), Normal(other), StringComparison.OrdinalIgnoreCase);

    /// <summary>What is wrong with the firm's library list: ids, places and connections.</summary>
    public static IEnumerable<string> Problems(IReadOnlyList<FirmLibrary> libraries, IReadOnlyList<FirmConnection> connections)
    {
        var ids = new HashSet<string>(StringComparer.Ordinal);
        var places = new List<string>();
        foreach (var library in libraries)
        {
            var label = library.Name ?? library.Id;
            if (!FirmConnection.IsValidId(library.Id))
            {
                yield return $"'{library.Id}' is not a library id: lower-case letters, digits and hyphens, at most 40.";
            }
            else if (!ids.Add(library.Id))
            {
                yield return $"Two template libraries are called '{library.Id}'.";
            }
            if (string.IsNullOrWhiteSpace(library.Location))
            {
                yield return $"The template library {label} needs a location.";
            }
            else if (places.Any(place => SameLocation(place, library.Location)))
            {
                yield return $"The template library {label} is at a location another library already has.";
            }
            else
            {
                places.Add(library.Location);
            }
            if (library.Connection is { } connection && connections.All(each => each.Id != connection))
            {
                yield return $"The template library {label} is reached through '{connection}', which is not one of the firm's connections.";
            }
        }
    }

    private static string Normal(string? location) =>
        (location ?? string.Empty).Trim().Replace('\\', '/').TrimEnd('/');
}
