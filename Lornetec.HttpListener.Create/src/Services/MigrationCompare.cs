using System.Net.Http;

namespace Lornetec.HttpListener.Create.Services;

/// <summary>
/// What Migration's compare did and why, as the page reads it.
/// </summary>
public sealed record MigrationCompared(string Outcome, string Message);

/// <summary>
/// Opens Migration's two files, the finished document and the draft, in
/// Lornetec Compare.
/// </summary>
public static class MigrationCompare
{
    /// <summary>
    /// One client is shared by every call that doesn't pass its own Compare.
    /// </summary>
    private static readonly HttpClient Http = new();

    /// How long a comparison's files stay on disk before another migration
    /// removes them. Compare reads the files when the comparison is opened, so
    /// removing them straight away could delete one still being read. A day
    /// covers that without leaving them behind indefinitely.
    public static readonly TimeSpan KeptFor = TimeSpan.FromDays(1);

    /// The folder that holds each comparison's two files: the finished document
    /// and the draft made from it. It is under the temp folder, and
    /// <see cref="NewFolder"/> removes comparisons older than <see cref="KeptFor"/>.
    public static string Folder => Path.Combine(Path.GetTempPath(), "lornetec-create-compare");

    /// A folder of its own under <see cref="Folder"/>, for one comparison's two
    /// files.
    ///
    /// The folders that have outlived <see cref="KeptFor"/> are removed while
    /// this makes one, so nobody has to run a task to do it.
    public static string NewFolder(DateTimeOffset now)
    {
        if (Directory.Exists(Folder))
        {
            // A folder made more than a day before now is removed. At 25 hours old it goes, and at
            // 23 hours it stays.
            foreach (var old in new DirectoryInfo(Folder).EnumerateDirectories()
                .Where(old => now - old.CreationTimeUtc > KeptFor))
            {
                // A folder still held open is left for a later call, so it doesn't stop this
                // comparison from getting its folder.
                try { old.Delete(recursive: true); }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
            }
        }

        // The dashless GUID name gives each comparison its own folder, so two comparisons at once
        // never share files.
        return Directory.CreateDirectory(Path.Combine(Folder, Guid.NewGuid().ToString("N"))).FullName;
    }

    /// Returns once Lornetec Compare has the two files, or has said why not.
    /// Both files must be ones Migration made under <see cref="Folder"/>.
    /// Otherwise the result is <c>failed</c>.
    ///
    /// When Compare isn't running, <paramref name="app"/> is asked to start it.
    /// The files are then offered again each second until it answers or
    /// <paramref name="startWait"/> (20 seconds unless given) runs out.
    public static async Task<MigrationCompared> OpenAsync(string documentPath, string madePath, IAppActions app,
        CancellationToken cancellationToken,
        LornetecCompareDesktop? compare = null, TimeSpan? startWait = null)
    {
        // This is checked before anything reaches Compare, so only files under the compare folder
        // are handed over.
        if (!new[] { documentPath, madePath }.All(Kept))
        {
            return new("failed", "Those files are no longer here: compare with the finished document again.");
        }

        compare ??= new LornetecCompareDesktop(Http, null);
        var result = await compare.CompareAsync(documentPath, madePath, cancellationToken)
            .ConfigureAwait(false);

        // Retries happen only when the app agreed to start Compare. With a null app or a refusal,
        // NotRunning falls through to notInstalled.
        if (result.Outcome == LornetecCompareDesktop.Outcome.NotRunning
            && app?.StartCompare() == true)
        {
            // The deadline is wall-clock time, so slow answers use up the wait too. That makes at
            // most about 20 further tries by default.
            var until = DateTime.UtcNow + (startWait ?? TimeSpan.FromSeconds(20));
            while (result.Outcome == LornetecCompareDesktop.Outcome.NotRunning && DateTime.UtcNow < until)
            {
                // Cancelling ends the wait with an exception rather than a result.
                await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken).ConfigureAwait(false);
                result = await compare.CompareAsync(documentPath, madePath, cancellationToken)
                    .ConfigureAwait(false);
            }

            // This keeps "started but slow" apart from "not installed", which the switch below
            // reports for NotRunning.
            if (result.Outcome == LornetecCompareDesktop.Outcome.NotRunning)
            {
                return new("failed", "Lornetec Compare is starting but didn't answer in time: try again in a moment.");
            }
        }

        return result.Outcome switch
        {
            LornetecCompareDesktop.Outcome.Opened =>
                new("opened", "Opened in Lornetec Compare: the finished document on the left, Create's draft on the right."),
            LornetecCompareDesktop.Outcome.NotRunning =>
                new("notInstalled", "Lornetec Compare isn't on this computer. The finished document and the draft are side by side here instead."),
            LornetecCompareDesktop.Outcome.TooOld =>
                new("tooOld", result.Message),
            _ => new("failed", result.Message),
        };
    }

    /// True when a path lies under <see cref="Folder"/>, where Migration puts
    /// its draft files, and the file is there. These are the only files this
    /// hands to another app.
    private static bool Kept(string path) =>
        Path.IsPathFullyQualified(path) && File.Exists(path)
        && Path.GetFullPath(path).StartsWith(Path.GetFullPath(Folder) + Path.DirectorySeparatorChar,
            StringComparison.OrdinalIgnoreCase);
}
