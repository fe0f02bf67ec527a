namespace Lornetec.HttpListener.Create.Configuration;

/// <summary>
/// Where a template library is, as its setting says: a folder on this computer or a share, or
/// a document store's https:// address.
/// </summary>
public static class LibraryLocation
{
    // The Word templates a folder may hold loose, waiting to be brought into the library.
    private static readonly string[] WordTemplates = [".dotx", ".dotm", ".dot", ".docx", ".docm", ".doc"];

    /// <summary>The folder a location names, in full; null where it names none, as an https:// address does.</summary>
    public static string? FolderOf(this string? location)
    {
        var trimmed = location?.Trim();
        if (string.IsNullOrEmpty(trimmed) || Uri.TryCreate(trimmed, UriKind.Absolute, out var address) && !address.IsFile
            || !Path.IsPathFullyQualified(trimmed))
            return null;
        return Path.GetFullPath(trimmed);
    }

    /// <summary>
    /// How many Word templates lie loose in the location's folder; null where it names no folder
    /// there is.
    /// </summary>
    public static int? SourceTemplates(this string? location) =>
        location.FolderOf() is { } folder && Directory.Exists(folder)
            ? Directory.EnumerateFiles(folder).Count(file => WordTemplates.Contains(Path.GetExtension(file), StringComparer.OrdinalIgnoreCase))
            : null;

    /// <summary>What is wrong with a location as typed, or null where it is a folder or an https:// address.</summary>
    public static string? Problem(string location) =>
        location.FolderOf() is not null
        || Uri.TryCreate(location.Trim(), UriKind.Absolute, out var address) && address.Scheme == Uri.UriSchemeHttps
            ? null
            : "The template library is a folder on this computer or a share, such as \\\\server\\templates, or its https:// address.";
}
