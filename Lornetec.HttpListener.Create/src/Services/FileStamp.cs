namespace Lornetec.HttpListener.Create.Services;

/// <summary>An equality token for one file's contents, so a change of the file is known by
/// reading its times and length rather than its contents.</summary>
/// <remarks>
/// Equality is the three members rather than the timestamp alone. An empty file is a length
/// like any other, so emptying it changes the stamp.
/// </remarks>
public readonly record struct FileStamp(DateTime LastWriteUtc, DateTime CreationUtc, long Length)
{
    /// <summary>The file's stamp, or null where there is no file.</summary>
    public static FileStamp? Of(string? path)
    {
        var info = path is null ? null : new FileInfo(path);
        // Creation time is part of the stamp, so a file replaced by one with the same length and
        // write time still differs when its creation time does.
        return info is { Exists: true } ? new FileStamp(info.LastWriteTimeUtc, info.CreationTimeUtc, info.Length) : null;
    }
}
