using System.Diagnostics;
using log4net;

namespace Lornetec.HttpListener.Create.Services;

/// <summary>
/// A process's turn at a data store's folder, held through a lock file beside it that is deleted when closed.
/// </summary>
public sealed class StoreLock : IDisposable
{
    /// <summary>How long a wait must be before it is logged.</summary>
    private static readonly TimeSpan Noticed = TimeSpan.FromSeconds(1);
    
    private static readonly ILog Log = LogManager.GetLogger(typeof(StoreLock));

    /// <summary>The longest a process that cannot open its folder retries before being told, rather than hanging the request it serves.</summary>
    public static readonly TimeSpan ForWrite = TimeSpan.FromSeconds(10);
    /// <summary>
    /// The open handle is the lock. FileShare.None keeps every other opener out until it is
    /// disposed.
    /// </summary>
    private readonly FileStream _held;

    /// <summary>The locked file's path, for naming somebody.</summary>
    public string Path => _held.Name;

    private StoreLock(FileStream held) => _held = held;

    /// <summary>Where the lock for a folder of <paramref name="target"/> belongs: next to it, not in it.</summary>
    public static string PathFor(string target) =>
        System.IO.Path.GetFullPath(target).TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar) + ".lock";

    /// <summary>
    /// Takes the folder's turn, waiting out somebody else's.
    /// </summary>
    /// <param name="target">The file or folder the lock orders.</param>
    /// <param name="timeout">How long to wait before saying nobody let go.</param>
    public static StoreLock Hold(string target, TimeSpan timeout)
    {
        // The parent folder is made first. Otherwise a missing directory would fail as an
        // IOException and be retried until the timeout.
        var path = Prepare(target);

        var waited = Stopwatch.StartNew();
        // The loop ends only by taking the lock or by TryOpen throwing the timeout.
        for (var attempt = 1; ; attempt++)
        {
            StoreLock? held = TryOpen(path, waited, timeout);
            if (held is not null)
                return held;

            // The waits run 5 ms, 10 ms and so on, up to 50 ms from the tenth attempt.
            Thread.Sleep(Backoff(attempt));
        }
    }

    /// <summary>
    /// The same wait for a thread that serves others meanwhile.
    /// </summary>
    public static async Task<StoreLock> HoldAsync(string target, TimeSpan timeout, CancellationToken cancellationToken)
    {
        var path = Prepare(target);
        var waited = Stopwatch.StartNew();
        for (var attempt = 1; ; attempt++)
        {
            // Cancellation is checked on every turn, and Task.Delay also throws on it.
            cancellationToken.ThrowIfCancellationRequested();
            StoreLock? held = TryOpen(path, waited, timeout);
            if (held is not null)
                return held;

            await Task.Delay(Backoff(attempt), cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>Takes the folder's turn if nobody holds it at the moment of asking, or null without waiting.</summary>
    public static StoreLock? TryHold(string target)
    {
        try
        {
            // There is a single attempt: a lock held elsewhere returns null at once.
            return new StoreLock(Open(Prepare(target)));
        }
        catch (Exception exception) when ((exception is IOException) || (exception is UnauthorizedAccessException))
        {
            return null; // held by somebody else, or not ours to open
        }
    }

    /// <summary>Whatever <paramref name="body"/> does, with the folder reserved for it and given back afterwards.</summary>
    public static T With<T>(string target, Func<T> body)
    {
        // The using releases the lock even when body throws.
        using (Hold(target, ForWrite))
            return body();
    }

    /// <summary>The same, for what returns nothing.</summary>
    public static void With(string target, Action body)
    {
        using (Hold(target, ForWrite))
            body();
    }

    private static string Prepare(string target)
    {
        var path = PathFor(target);
        // For "/data/store" the lock is "/data/store.lock", so this creates "/data".
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
        return path;
    }

    private static StoreLock? TryOpen(string path, Stopwatch waited, TimeSpan timeout)
    {
        try
        {
            var held = new StoreLock(Open(path));
            // Only waits of a second or more are logged.
            if (waited.Elapsed >= Noticed)
                Log.Info($"Waited {waited.Elapsed.TotalSeconds:0.0} s for {path}: another Lornetec Create on this account was writing it.");

            return held;
        }
        catch (Exception exception) when ((exception is IOException) || (exception is UnauthorizedAccessException))
        {
            // Access errors are retried like a held lock, so a folder that cannot be written costs
            // the whole timeout before this throws. The timeout counts from the first attempt.
            if (waited.Elapsed < timeout)
                return null;

            Log.Warn($"Gave up after {waited.Elapsed.TotalSeconds:0.0} s waiting for {path}; nothing was written. {exception.Message}");
            throw new StoreLockTimeoutException(path, waited.Elapsed, exception);
        }
    }

    /// <summary>
    /// OpenOrCreate means a leftover file does not block anyone. DeleteOnClose removes it once the
    /// handle closes, and bufferSize 1 turns off FileStream's buffering.
    /// </summary>
    private static FileStream Open(string path) => new(
        path,
        FileMode.OpenOrCreate,
        FileAccess.ReadWrite,
        FileShare.None,
        bufferSize: 1,
        FileOptions.DeleteOnClose);

    private static TimeSpan Backoff(int attempt) => TimeSpan.FromMilliseconds(Math.Min(5 * attempt, 50));

    /// <summary>Frees the lock for whoever is waiting.</summary>
    public void Dispose() => _held.Dispose();
}

/// <summary>Another Lornetec Create on this account still held the lock when a process's patience ran out.</summary>
public sealed class StoreLockTimeoutException : IOException
{
    /// <summary>What the process was waiting for, and how long it gave the other Create.</summary>
    public StoreLockTimeoutException(string path, TimeSpan waited, Exception inner) : base(
        $"{path} was still held after {waited.TotalSeconds:0.0} s, by another Lornetec Create on this account or because the folder cannot be written.", inner)
    {
    }
}
