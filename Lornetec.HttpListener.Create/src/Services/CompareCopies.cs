using log4net;

namespace Lornetec.HttpListener.Create.Services;

/// <summary>
/// Keeps the <c>prev_*</c> copies a template comparison holds fresh.
/// </summary>
/// <remarks>
/// A comparison copies the account's current template ahead of the one being checked and leaves
/// it where the execution can read it. Every request leaves its copy behind, and nothing else
/// removes them: left to accumulate, they fill the disk that serves the account. An old copy is
/// carrying nothing any more: it belongs to a request that has long since been answered.
/// </remarks>
public static class CompareCopies
{
    /// <summary>
    /// How long a comparison copy is kept. A day is past any comparison still in flight and
    /// leaves a failed run's copy around to be looked at; it does not leave them to accumulate.
    /// </summary>
    public static readonly TimeSpan Kept = TimeSpan.FromDays(1);

    private static readonly ILog Log = LogManager.GetLogger(typeof(CompareCopies));

    /// <summary>
    /// Removes the comparison copies under <paramref name="root"/> that are no longer kept.
    /// </summary>
    public static void RemoveOld(string root, DateTime nowUtc)
    {
        // nowUtc must be UTC, because it is compared with GetLastWriteTimeUtc. A missing root has
        // nothing to remove, and returning here avoids the exception that enumerating it would
        // throw.
        if (!Directory.Exists(root))
        {
            return;
        }

        // Only the root's immediate subdirectories are aged and removed. Files lying directly
        // under the root are never touched.
        foreach (string directory in Directory.EnumerateDirectories(root))
        {
            // A directory written to recently may still belong to a request that is running.
            if (nowUtc - Directory.GetLastWriteTimeUtc(directory) < Kept)
            {
                continue;
            }

            // A directory that vanishes between enumeration and deletion raises
            // DirectoryNotFoundException, which is an IOException, so it is logged rather than
            // thrown.
            try
            {
                // Without recursive, a copy that still holds files would throw IOException instead
                // of being removed.
                Directory.Delete(directory, recursive: true);
            }
            catch (Exception failure) when (failure is IOException or UnauthorizedAccessException)
            {
                // Left behind rather than failed: the next pass removes it, and a copy that would
                // not delete is still there to be looked at.
                Log.Info($"Left the comparison copies in '{directory}': {failure.Message}");
            }
        }
    }
}
