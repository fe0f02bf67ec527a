using System.Collections.Concurrent;
using System.Globalization;
using System.Text;
using System.Threading.Channels;
using Lornetec.HttpListener.Create.Configuration;
using log4net;

namespace Lornetec.HttpListener.Create.Services;

/// <summary>
/// The firm's own trail of what its people did with its templates: a record per
/// event, with the template, matter, user and time.
///
/// A record is offered from every request that changes a name's binding. It is
/// held in memory, then queued in the data folder, so a record the firm's folder
/// cannot take waits here. The folder is opened only when something is queued,
/// and after a failure only once the back-off has passed (starting at thirty
/// seconds and doubling up to fifteen minutes). A flush on request ignores that
/// back-off, so an engineer's retry shows at once.
/// </summary>
public sealed class FirmLog : IFirmLog, IDisposable
{
    private static readonly ILog Log = LogManager.GetLogger(typeof(FirmLog));

    /// <summary>
    /// The local queue of records not yet sent, in the data folder.
    /// </summary>
    public const string QueueFile = "firm-log-queue.jsonl";

    /// <summary>
    /// The queue's batch while one flush has it, so a record offered while a
    /// flush is still sending waits in the queue for the next flush rather than
    /// writing into a batch that flush has taken.
    /// </summary>
    public const string SendingFile = "firm-log-sending.jsonl";

    // Held for a flush only, so an overlapping flush - the loop and a request's
    // flush arriving together - stands back rather than sends one batch twice.
    private const string FlushLockFile = "firm-log-flush";

    // The queue's bound on local disk, so a firm that cannot get at its folder
    // for weeks does not fill the data folder.
    public const long MaxQueuedBytes = 8 * 1024 * 1024;

    // Records held in memory before they are queued - bounded, so nothing here
    // grows without limit: past it the oldest are dropped.
    private const int MaxInMemory = 10000;

    // The back-off between attempts at a folder that does not answer, and the
    // short wait when another flush holds the lock.
    private static readonly TimeSpan FirstRetry = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan LastRetry = TimeSpan.FromMinutes(15);
    private static readonly TimeSpan BusyRetry = TimeSpan.FromSeconds(2);

    private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false);

    private readonly string _queuePath;
    private readonly string _sendingPath;
    private readonly string _flushLockPath;
    private readonly Func<ICreateSettings> _settings;
    private readonly Func<string?> _signedInAs;
    private readonly TimeProvider _clock;
    private readonly string _windowsUser;
    private readonly string _shardName;

    /// <summary>
    /// With DropOldest, TryWrite does not block or refuse while the channel is full. It drops the
    /// oldest record to make room.
    /// </summary>
    private readonly Channel<(FirmLogEntry Entry, DateTimeOffset At, string? SignedIn)>
        _pending = Channel.CreateBounded<(FirmLogEntry, DateTimeOffset, string?)>(
            new BoundedChannelOptions(MaxInMemory) { FullMode = BoundedChannelFullMode.DropOldest });

    // What could not be written to the local file, held while it cannot be.
    private readonly ConcurrentQueue<string> _unqueued = new();
    private readonly ConcurrentDictionary<string, bool> _endsWhole =
        new(StringComparer.OrdinalIgnoreCase);
    private readonly object _draining = new();
    private readonly CancellationTokenSource _stopping = new();
    private readonly Task _loop;
    private FirmLogFlush _last;
    private int _disposed;

    /// <param name="dataRoot">
    /// This machine's data folder, where the queue lives, whatever folder the
    /// firm keeps its shards in: <br/> `{firm}/{yyyy-MM}/{user}-{machine}.jsonl`,
    /// one append-only shard per user and machine per month.
    /// </param>
    /// <param name="settings">
    /// Read on each drain and flush, so switching the firm's log off and on lands
    /// without anything re-loading.
    /// </param>
    /// <param name="signedInAs">
    /// Who the host last saw the admin signed in as, or null, so the trail can
    /// name a person rather than only the Windows account the server runs as.
    /// Read when the record is offered, so a record that waits is labelled with
    /// who was signed in when it happened.
    /// </param>
    /// <param name="windowsUser">Overridable: tests run as whoever runs them.</param>
    public FirmLog(
        string dataRoot,
        Func<ICreateSettings> settings,
        Func<string?> signedInAs,
        TimeProvider? clock = null,
        string? windowsUser = null,
        string? machine = null)
    {
        _queuePath = Path.Combine(dataRoot, QueueFile);
        _sendingPath = Path.Combine(dataRoot, SendingFile);
        _flushLockPath = Path.Combine(dataRoot, FlushLockFile);
        _settings = settings;
        _signedInAs = signedInAs;
        _clock = clock ?? TimeProvider.System;
        _windowsUser = windowsUser ?? Environment.UserDomainName + @"\" + Environment.UserName;
        _shardName = ShardName(_windowsUser, machine ?? Environment.MachineName);

        // Started last, once every field the loop reads is set.
        _loop = Task.Run(RunAsync);
    }

    public static string ShardName(string windowsUser, string machine) =>
        $"{Safe(windowsUser)}-{Safe(machine)}.jsonl";

    /// <summary>
    /// The invariant culture keeps folder names as Gregorian yyyy-MM digits whatever the machine's
    /// culture.
    /// </summary>
    public static string MonthOf(DateTime atUtc) =>
        atUtc.ToString("yyyy-MM", CultureInfo.InvariantCulture);

    /// <summary>
    /// Hand the record to the loop, which queues it on disk.
    /// </summary>
    /// <remarks>
    /// This must never propagate: it is reached from inside a request handler,
    /// and a throw there would report an already-made change as failed.
    /// </remarks>
    public void Record(FirmLogEntry entry)
    {
        try
        {
            if (Volatile.Read(ref _disposed) != 0)
                return; // process is exiting

            // The time and the signed-in name are taken now, not when the loop drains, so a
            // delayed record keeps both.
            _pending.Writer.TryWrite((entry, _clock.GetUtcNow(), SignedIn()));
        }
        catch (Exception ex)
        {
            Log.Warn($"The firm's usage log did not take a {entry.Event} record.", ex);
        }
    }

    /// <summary>
    /// Try once now, without waiting for the loop's next look.
    /// </summary>
    /// <remarks>
    /// Nothing here reads a caller-supplied path: what is opened is fixed at
    /// construction.
    /// </remarks>
    public FirmLogFlush FlushNow()
    {
        try
        {
            // Drained first, so records still in memory go in this same flush.
            Drain();
            return Flush();
        }
        catch (Exception ex)
        {
            Log.Warn("The firm's usage log could not send what was waiting.", ex);
            // Any throw is reported as Unreachable, keeping the caller's request alive.
            return FirmLogFlush.Unreachable;
        }
    }

    /// <summary>
    /// Whether anything here is waiting for the firm's folder - in memory, queued
    /// or in the batch being sent.
    /// </summary>
    public bool Waiting =>
        _pending.Reader.Count > 0 ||
        !_unqueued.IsEmpty ||
        HasLines(_queuePath) ||
        HasLines(_sendingPath);

    // Never a throw past this: the callback is read from a request's own stack
    // via Record, so a throw would fault that request.
    private string? SignedIn()
    {
        // An empty name counts as none, so the record falls back to the Windows account.
        try { return _signedInAs() is { Length: > 0 } who ? who : null; }
        catch (Exception) { return null; }
    }

    private async Task RunAsync()
    {
        var token = _stopping.Token;

        // When the folder may next be asked: at once, or after the back-off that
        // follows a failed attempt.
        var retryAt = DateTimeOffset.MinValue;

        var backoff = FirstRetry;

        while (!token.IsCancellationRequested)
        {
            try
            {
                Drain();

                if (_clock.GetUtcNow() >= retryAt)
                {
                    // The folder is asked only when there is something to send.
                    if (HasLines(_queuePath) || HasLines(_sendingPath))
                    {
                        switch (Flush())
                        {
                            // Another flush holds the lock: look again shortly.
                            case FirmLogFlush.Busy:
                                retryAt = _clock.GetUtcNow() + BusyRetry;
                                break;

                            // Sent: the back-off starts over.
                            case FirmLogFlush.Done:
                                backoff = FirstRetry;
                                retryAt = DateTimeOffset.MinValue;
                                break;

                            // The folder is away, or none is configured.
                            default:
                                retryAt = _clock.GetUtcNow() + backoff;
                                // Successive waits run 30 s, 1, 2, 4 and 8 minutes, then 15
                                // minutes from then on.
                                backoff = TimeSpan.FromTicks(
                                    Math.Min(backoff.Ticks * 2, LastRetry.Ticks));
                                break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // One bad attempt must not stop the trail entirely.
                Log.Warn("The firm's usage log's loop failed; it carries on.", ex);
                // The back-off is not doubled here, so a throw repeats the current wait.
                retryAt = _clock.GetUtcNow() + backoff;
            }

            // Wait until the next attempt is due, or without end while nothing is
            // queued, but be woken the moment a record is offered, so it reaches
            // the queue on disk at once.
            var wait = HasLines(_queuePath) || HasLines(_sendingPath)
                ? retryAt - _clock.GetUtcNow()
                : Timeout.InfiniteTimeSpan;

            // Task.Delay throws on any negative span except InfiniteTimeSpan, which is minus one
            // millisecond, so an overdue attempt becomes zero.
            if (wait != Timeout.InfiniteTimeSpan && wait < TimeSpan.Zero)
                wait = TimeSpan.Zero;

            // Cancelled after each wait, so whichever of the two waits lost does not stay pending
            // into the next turn.
            using var woken = CancellationTokenSource.CreateLinkedTokenSource(token);

            // WhenAny returns rather than throws when the stop token cancels both, and the while
            // check then ends the loop.
            await Task.WhenAny(
                _pending.Reader.WaitToReadAsync(woken.Token).AsTask(),
                Task.Delay(wait, _clock, woken.Token)).ConfigureAwait(false);

            await woken.CancelAsync().ConfigureAwait(false);
        }
    }

    /// <remarks>
    /// Under <see cref="_draining"/> end to end, so the exit drain finds every
    /// record the loop has not yet queued.
    /// </remarks>
    private void Drain()
    {
        // Serialises the loop's, FlushNow's and the exit drain's writes to the queue.
        lock (_draining) DrainHeld();
    }

    private void DrainHeld()
    {
        var lines = new List<string>();

        // Lines that failed before go first, keeping the queue in the order records were offered.
        while (_unqueued.TryDequeue(out var oldLine))
            lines.Add(oldLine);

        // Settings are read only when something is pending. Lines held from a failed write are
        // appended whatever the settings now say.
        if (_pending.Reader.TryPeek(out _))
        {
            var snapshot = _settings();
            var folder = FirmLogSettings.Folder(snapshot);
            var matters = folder != null && FirmLogSettings.Matters(snapshot);

            while (_pending.Reader.TryRead(out var item))
            {
                if (folder != null)
                    lines.Add(RecordOf(item.Entry, item.At, item.SignedIn, matters).ToLine());

                // With the firm's log off, the queue keeps nothing.
            }
        }

        if (lines.Count == 0)
            return;

        try
        {
            StoreLock.With(_queuePath, () =>
            {
                // One byte more per line for the "\n" it is written with.
                Bound(lines.Sum(line => Encoding.UTF8.GetByteCount(line) + 1L));

                // No byte-order mark, so every queued line is plain JSON from its first byte.
                File.AppendAllText(_queuePath, string.Concat(lines.Select(line => line + "\n")), Utf8);
            });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Held here until it can be written.
            Log.Warn($"The firm's usage log could not queue {lines.Count} record(s) in the data folder; it tries again.", ex);

            foreach (var line in lines)
                _unqueued.Enqueue(line);
        }
    }

    /// <summary>
    /// The Id is what the reader drops repeated sends by. 10,000 ticks are one millisecond, so
    /// .1234567 s becomes .123 s.
    /// </summary>
    private FirmLogRecord RecordOf(FirmLogEntry entry, DateTimeOffset at, string? signedIn, bool matters) =>
        new()
        {
            Id = Guid.NewGuid().ToString("N"),

            // Truncated to whole milliseconds.
            At = new DateTime(at.UtcDateTime.Ticks - at.UtcDateTime.Ticks % 10000, DateTimeKind.Utc),
            Event = entry.Event,
            Kind = entry.Kind,
            TemplateId = entry.TemplateId,
            Version = entry.Version,
            Action = entry.Action,
            Library = entry.Library,

            // Never absent: without a signed-in name, the Windows account.
            User = signedIn ?? _windowsUser,

            DocumentId = entry.DocumentId,

            // Kept only where the firm's settings allow matters, read when the
            // record is built.
            MatterId = matters && !string.IsNullOrWhiteSpace(entry.MatterId)
                ? entry.MatterId
                : null,
        };

    /// <remarks>
    /// Called under <see cref="StoreLock"/>, so nothing else writes the queue
    /// while it is trimmed.
    /// </remarks>
    private void Bound(long adding)
    {
        var size = File.Exists(_queuePath) ? new FileInfo(_queuePath).Length : 0L;

        if (size + adding <= MaxQueuedBytes)
            return;

        var lines = File.ReadAllLines(_queuePath, Utf8)
            .Where(line => line.Length > 0)
            .ToList();

        var kept = new List<string>();
        var keptBytes = 0L;

        // Newest first, so what waited longest is what goes.
        for (var i = lines.Count - 1; i >= 0 && keptBytes + adding <= MaxQueuedBytes / 2; i--)
        {
            // Inserted at the front, so the kept lines keep their order. Kept plus incoming stops
            // near half the bound, 4 MB of 8, so trimming does not happen on every append.
            kept.Insert(0, lines[i]);
            keptBytes += Encoding.UTF8.GetByteCount(lines[i]) + 1;
        }

        AtomicFile.WriteAllText(_queuePath, string.Concat(kept.Select(line => line + "\n")));

        // 8 * 1024 * 1024 / 1048576 gives 8.
        Log.Warn(
            $"The firm's usage log has waited too long for its folder: dropped the oldest {lines.Count - kept.Count} record(s) of {lines.Count} to stay under {MaxQueuedBytes / 1048576} MB.");
    }

    /// <remarks>
    /// Under <see cref="_flushLockPath"/>, so overlapping flushes (the loop and a
    /// request arriving together) are one flush, not two. The lines move queue ->
    /// sending before the first byte reaches the firm's folder, so a flush that
    /// dies mid-way leaves what did not go in a batch the next flush sends -
    /// records can be sent twice, never lost. Records whose shard could not be
    /// written stay in the batch; only lines that are not records are dropped.
    /// </remarks>
    private FirmLogFlush Flush()
    {
        var folder = FirmLogSettings.Folder(_settings());

        // No folder configured: nothing is opened.
        if (folder == null)
            return Report(FirmLogFlush.Off, null);

        using var flushLock = StoreLock.TryHold(_flushLockPath);

        // Busy goes round Report, so it neither warns nor resets the warn-once state.
        if (flushLock == null)
            return FirmLogFlush.Busy;

        // Moved under the queue's own lock, so a drain cannot append to the queue between the copy
        // and the delete and have its lines deleted unsent.
        StoreLock.With(_queuePath, () =>
        {
            if (File.Exists(_queuePath))
            {
                // Appended, so what a crashed earlier flush left comes first.
                File.AppendAllText(_sendingPath, File.ReadAllText(_queuePath, Utf8), Utf8);
                // A crash between the copy and this delete leaves the lines in both files, so they
                // are sent twice. The reader drops the repeat by Id.
                File.Delete(_queuePath);
            }
        });

        if (!File.Exists(_sendingPath))
            return Report(FirmLogFlush.Done, folder);

        var batch = File.ReadAllLines(_sendingPath, Utf8)
            .Where(line => line.Length > 0)
            .ToList();

        if (batch.Count == 0)
        {
            File.Delete(_sendingPath);
            return Report(FirmLogFlush.Done, folder);
        }

        // Checked before any write because Append's CreateDirectory would also create a missing
        // firm folder, not only the month folder.
        if (!FolderAnswers(folder))
            return Report(FirmLogFlush.Unreachable, folder, batch.Count);

        var waits = new List<string>();

        // Grouped by each record's own month, so a record that waited past a month's end lands in
        // the shard of the month it happened in.
        foreach (var group in batch.GroupBy(line =>
                     FirmLogRecord.Parse(line) is { } record ? MonthOf(record.At) : null))
        {
            if (group.Key is not { } month)
            {
                // Not a record: what is left of a line a crash wrote short. The
                // count is logged, so a damaged queue is visible.
                Log.Warn($"The firm's usage log dropped {group.Count()} queued line(s) that are not records.");
                continue;
            }

            try
            {
                // Each month is written on its own, so one month's failure leaves the others sent.
                Append(folder, month, group.ToList());
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException or System.Security.SecurityException)
            {
                Log.Warn($"The firm's usage log could not write {group.Count()} record(s) to {folder}; they wait on this computer.", ex);
                // Months already appended stay written. If the batch rewrite below then fails,
                // those records are sent again next flush.
                waits.AddRange(group);
            }
        }

        if (waits.Count == 0)
        {
            File.Delete(_sendingPath);

            // Logged only when the previous reported outcome was not Done.
            if (_last != FirmLogFlush.Done)
                Log.Info($"The firm's usage log reached {folder} again and sent {batch.Count} waiting record(s).");

            return Report(FirmLogFlush.Done, folder);
        }

        // What did not go stays in the batch for the next flush.
        AtomicFile.WriteAllText(_sendingPath, string.Concat(waits.Select(line => line + "\n")));

        return Report(FirmLogFlush.Unreachable, folder, waits.Count);
    }

    /// <remarks>
    /// Whether the firm's folder is there. A folder that cannot be looked at
    /// (an <c>IOException</c>, or access refused) counts as not there, so the
    /// batch waits for the next flush.
    /// </remarks>
    private static bool FolderAnswers(string folder)
    {
        try
        {
            return Directory.Exists(folder);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    private void Append(string folder, string month, IReadOnlyList<string> lines)
    {
        var directory = Path.Combine(folder, month);
        Directory.CreateDirectory(directory);

        var path = Path.Combine(directory, _shardName);

        // Append-only, one shard per user and machine. A shard that this log has
        // not itself seen end with a whole line gets a line break first, so a
        // line written short earlier is not run into by the next record.
        using var stream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.Read);

        // After a restart every non-empty shard is unknown, so its first append here starts with a
        // line break. The reader skips the blank line this can leave.
        var separator = stream.Length > 0 && !_endsWhole.ContainsKey(path) ? "\n" : string.Empty;

        var block = Utf8.GetBytes(separator + string.Concat(lines.Select(line => line + "\n")));

        // Forgotten before writing, so if the write or the flush to disk throws, the next append
        // to this shard starts on a fresh line.
        _endsWhole.TryRemove(path, out _);

        stream.Write(block);
        stream.Flush(flushToDisk: true);

        _endsWhole[path] = true;
    }

    /// <remarks>
    /// Warns once when the folder stops answering, not on every attempt.
    /// </remarks>
    private FirmLogFlush Report(FirmLogFlush outcome, string? folder, int waiting = 0)
    {
        // Warns only on the change into Unreachable, so a folder that stays away is reported once
        // until some other outcome is reported.
        if (outcome != _last && outcome == FirmLogFlush.Unreachable)
            Log.Warn($"The firm's usage log cannot reach {folder}; {waiting} record(s) wait on this computer and are sent when it answers.");

        _last = outcome;

        return outcome;
    }

    private static bool HasLines(string path)
    {
        try { return File.Exists(path) && new FileInfo(path).Length > 0; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
    }

    /// <summary>
    /// Any character but ASCII letters, digits, '-', '.' and '_' becomes '_'. Outer dots are
    /// trimmed, so the name is never "." or "..".
    /// </summary>
    private static string Safe(string name)
    {
        var safe = new string(name
            .Select(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_' ? c : '_')
            .ToArray()).Trim('.');

        // A name left empty becomes "unknown".
        return safe.Length > 0 ? safe : "unknown";
    }

    public void Dispose()
    {
        // A second Dispose does nothing, and Record stops taking records from here on.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
            return;

        _stopping.Cancel();

        // The loop may still be running after two seconds. The drain below takes the same lock, so
        // the two never write the queue together.
        try { _loop.Wait(TimeSpan.FromSeconds(2)); }
        catch (AggregateException) { /* the loop's own failures are logged there */ }

        // On the way out, queue what is still in memory, for this machine's
        // next start.
        try { Drain(); }
        catch (Exception ex)
        {
            Log.Warn("The firm's usage log could not queue its last records on exit.", ex);
        }
    }
}
