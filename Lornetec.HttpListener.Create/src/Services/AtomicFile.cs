using System.Text;

namespace Lornetec.HttpListener.Create.Services;

/// <summary>
/// File writes that a reader never sees half done: the new content goes to a temporary file beside the target,
/// which then replaces it in one rename. Renames that meet a file held open by someone else are retried.
/// </summary>
public static class AtomicFile
{
    private static readonly TimeSpan Pause = TimeSpan.FromMilliseconds(50);

    /// <summary>The whole text of a file, retried while another process holds it for writing.</summary>
    public static string ReadAllText(string path) => Retry(() => File.ReadAllText(path), TimeSpan.FromSeconds(2));

    public static void WriteAllText(string path, string text) => WriteAllBytes(path, new UTF8Encoding(false).GetBytes(text));

    public static void WriteAllBytes(string path, byte[] bytes)
    {
        var folder = Path.GetDirectoryName(Path.GetFullPath(path))!;
        Directory.CreateDirectory(folder);
        var temporary = Path.Combine(folder, $".{Path.GetFileName(path)}.{Guid.NewGuid():N}.tmp");
        try
        {
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.Write(bytes);
                stream.Flush(flushToDisk: true);
            }
            Move(() => File.Move(temporary, path, overwrite: true), TimeSpan.FromSeconds(2));
        }
        finally
        {
            if (File.Exists(temporary))
            {
                File.Delete(temporary);
            }
        }
    }

    /// <summary>Runs a move, trying again while it fails for a sharing conflict or denied access, until <paramref name="budget"/> is spent.</summary>
    public static void Move(Action move, TimeSpan budget) => Retry(() => { move(); return true; }, budget);

    private static T Retry<T>(Func<T> action, TimeSpan budget)
    {
        var until = DateTime.UtcNow + budget;
        while (true)
        {
            try
            {
                return action();
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
                && exception is not FileNotFoundException and not DirectoryNotFoundException && DateTime.UtcNow < until)
            {
                Thread.Sleep(Pause);
            }
        }
    }
}
