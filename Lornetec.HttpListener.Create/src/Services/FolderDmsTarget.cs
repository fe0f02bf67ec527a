using Lornetec.HttpListener.Create.Extensibility;
using Lornetec.HttpListener.Create.Sources;

namespace Lornetec.HttpListener.Create.Services;

/// <summary>
/// Files to a folder per matter under <paramref name="folderRoot"/>: the demo folder, a network folder, or
/// Documents\WellaNor for a firm with no document system. The locator is the filed file's full path.
/// </summary>
public sealed class FolderDmsTarget(string folderRoot, string displayName, string platform, string? connection = null)
    : IDmsTarget
{
    public string Id => platform;

    public string Label => displayName;

    public string? Connection => connection;

    /// <summary>A locator is this target's when it is a path inside its root.</summary>
    public bool Owns(string locator) =>
        Path.IsPathFullyQualified(locator)
        && Path.GetFullPath(locator).StartsWith(Path.GetFullPath(folderRoot).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar,
            OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);

    /// <summary>
    /// Writes the document into the folder named (when it is one of this root's) or the matter's own folder; a name
    /// already there gets " (2)", " (3)" … rather than being overwritten.
    /// </summary>
    public async Task<FiledDocument> FileAsync(MatterRecord matter, DmsLocation folder, string fileName, byte[] docx,
        CancellationToken cancellationToken)
    {
        string into = folder?.TargetId == Id && Path.IsPathFullyQualified(folder.Locator)
            ? folder.Locator
            : Path.Combine(folderRoot, Safe($"{matter.Number} {matter.Description}".Trim()));
        Directory.CreateDirectory(into);

        string name = Path.GetFileNameWithoutExtension(Safe(fileName));
        string extension = Path.GetExtension(fileName) is { Length: > 0 } given ? given : ".docx";
        string path = Path.Combine(into, name + extension);
        for (int copy = 2; File.Exists(path); copy++)
            path = Path.Combine(into, $"{name} ({copy}){extension}");

        await File.WriteAllBytesAsync(path, docx, cancellationToken).ConfigureAwait(false);
        return new FiledDocument { Label = Label, Version = 1, Locator = path, Connection = connection };
    }

    public Task<byte[]> ReadAsync(string locator, CancellationToken cancellationToken) =>
        File.ReadAllBytesAsync(locator, cancellationToken);

    public bool? Exists(string locator) => File.Exists(locator);

    /// <summary>Removes the filed file (a test filing's round trip ends here).</summary>
    public Task DeleteAsync(string locator, CancellationToken cancellationToken)
    {
        File.Delete(locator);
        return Task.CompletedTask;
    }

    /// <summary>A name with the characters no file name may hold replaced by '_'; "document" for a blank one.</summary>
    public static string Safe(string name)
    {
        char[] invalid = Path.GetInvalidFileNameChars();
        string safe = new string(name.Select(c => invalid.Contains(c) || c is '\\' or '/' or ':' ? '_' : c).ToArray()).Trim().TrimEnd('.');
        return safe.Length == 0 ? "document" : safe;
    }
}
