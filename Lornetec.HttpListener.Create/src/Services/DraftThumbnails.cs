using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using log4net;

namespace Lornetec.HttpListener.Create.Services;

/// <summary>Page 1 of every Word draft is drawn to a file under the draft's folder. Drawing takes seconds, so one worker per
/// renderer draws in the background and hands each page back when it is drawn. A page is keyed by the files it is drawn from
/// (<see cref="HashOf"/>), and a keeper only writes the page if the draft still has that hash.</summary>
public sealed class DraftThumbnails
{
    /// <summary>
    /// Everything in this folder belongs to the queue: Redraw deletes it whole, and Keep deletes
    /// every file not named after the hash it files.
    /// </summary>
    public const string Folder = "page-one";
    /// <summary>How long after a draft's last change its page is drawn, when nobody is waiting for it.</summary>
    public static readonly TimeSpan DefaultSettle = TimeSpan.FromSeconds(3);

    private static readonly ILog Log = LogManager.GetLogger(typeof(DraftThumbnails));

    /// <summary>One queue per renderer.</summary>
    private static readonly ConditionalWeakTable<ITemplateThumbnailRenderer, DraftThumbnails> Queues = new();

    private readonly ITemplateThumbnailRenderer _renderer;
    /// <summary>
    /// Guards every mutable field below and each job's Dropped flag; Request and Enqueue expect the
    /// caller to hold it.
    /// </summary>
    private readonly Lock _lock = new();
    /// <summary>Jobs not yet drawn, one per key.</summary>
    private readonly Dictionary<string, Job> _pending = new(StringComparer.Ordinal);
    /// <summary>The pages drawn last, newest first, so a job asking for the same hash again needs no new drawing.</summary>
    private readonly List<(string Hash, TemplateThumbnail)> _recent = new();
    /// <summary>
    /// Set from the outcome of every draw, so one later draw that finds Word again clears it.
    /// </summary>
    private bool _noWord;
    /// <summary>Hashes whose page could not be drawn; they are not retried until <see cref="Changed"/> or <see cref="Redraw"/>
    /// asks for them again.</summary>
    private readonly HashSet<string> _failed = new(StringComparer.Ordinal);
    /// <summary>The job the worker is drawing, when one is running.</summary>
    private Job _running;
    /// <summary>True while the worker is running.</summary>
    private bool _working;
    private Task _worker = Task.CompletedTask;
    /// <summary>Completed when a job is queued, so the worker stops sleeping before its job is due.</summary>
    private TaskCompletionSource _wake = new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>The gap between a change and drawing the page it settles, which the tests shorten; the same goes for the
    /// budget of each draw.</summary>
    public TimeSpan Settle { get; set; } = DefaultSettle;
    public TimeSpan Budget { get; set; } = TemplateThumbnails.Budget;

    private DraftThumbnails(ITemplateThumbnailRenderer renderer) => _renderer = renderer;

    /// <summary>
    /// One instance per renderer, kept alive only as long as the renderer is, so every caller with
    /// the same renderer shares one queue and one worker.
    /// </summary>
    public static DraftThumbnails Of(ITemplateThumbnailRenderer renderer) => Queues.GetValue(renderer, made => new(made));

    /// <summary>The cache key for a draft's page 1: a hash of the form file and the Word file it is drawn from. Null where
    /// either file is missing or cannot be read.</summary>
    public static string HashOf(string draftFolder, string formFile, string wordFile)
    {
        var form = Path.Combine(draftFolder, formFile);
        var word = Path.Combine(draftFolder, wordFile);
        // A file that vanishes between this check and the read is caught below and also gives
        // null.
        if (!File.Exists(form) || !File.Exists(word)) return null;
        try
        {
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            hash.AppendData(File.ReadAllBytes(form));
            // A zero byte separates the form's bytes from the Word file's bytes.
            hash.AppendData(new byte[] { 0 });
            hash.AppendData(File.ReadAllBytes(word));
            // A fixed value is hashed in as well, so changing it changes every key and no page
            // filed before matches any longer.
            hash.AppendData(BitConverter.GetBytes(1600));
            // Only the first 32 of the 64 lowercase hex digits are kept, so a key is 128 bits.
            return Convert.ToHexStringLower(hash.GetHashAndReset()).Substring(0, 32);
        }
        catch (Exception failure) when (failure is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>Where page one of a draft is filed, its small sibling beside it.</summary>
    private static string PathOf(string draftFolder, string hash, bool small) => Path.Combine(draftFolder, Folder, small ? hash + "-small.png" : hash + ".png");

    /// <summary>The rendered page one for a draft's folder and hash, or <c>null</c> while it is still being drawn.</summary>
    public static TemplateThumbnail Cached(string draftFolder, string hash)
    {
        try
        {
            var large = PathOf(draftFolder, hash, false);
            var small = PathOf(draftFolder, hash, true);
            // Both sizes must be on disk; a pair filed halfway reads as still drawing.
            return File.Exists(large) && File.Exists(small) ? new TemplateThumbnail(File.ReadAllBytes(large), File.ReadAllBytes(small)) : null;
        }
        catch (Exception failure) when (failure is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>The most recently drawn page one in a draft's folder, whichever hash it was drawn for, with its write time.
    /// Null where there is none yet.</summary>
    public static (byte[] Bytes, DateTimeOffset Updated)? Latest(string draftFolder, bool small)
    {
        var folder = Path.Combine(draftFolder, Folder);
        if (!Directory.Exists(folder)) return null;
        try
        {
            // Any hash counts here, so a page drawn for an earlier state of the draft can still be
            // shown while the current one is drawn.
            var newest = Directory.EnumerateFiles(folder, "*.png")
                .Where(path => Path.GetFileNameWithoutExtension(path).EndsWith("-small", StringComparison.Ordinal) == small)
                .Select(path => new FileInfo(path)).OrderByDescending(info => info.LastWriteTimeUtc).FirstOrDefault();
            // Write times are UTC, so the offset is zero.
            return newest == null ? null : (File.ReadAllBytes(newest.FullName), new DateTimeOffset(newest.LastWriteTimeUtc, TimeSpan.Zero));
        }
        catch (Exception failure) when (failure is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>Files a drawn page beside the draft it depicts and removes the folder's pages of other hashes.</summary>
    private static void Keep(string draftFolder, string hash, TemplateThumbnail drawn)
    {
        var folder = Path.Combine(draftFolder, Folder);
        Directory.CreateDirectory(folder);
        // The small page is written before the large one, and other hashes are deleted only after
        // both are written, so the folder holds a page throughout.
        AtomicFile.WriteAllBytes(PathOf(draftFolder, hash, true), drawn.Small);
        AtomicFile.WriteAllBytes(PathOf(draftFolder, hash, false), drawn.Large);
        // The list is taken before deleting so the enumeration never runs over a changing folder;
        // the prefix match keeps both this hash's files.
        foreach (var file in Directory.EnumerateFiles(folder)
                                      .Where(path => !Path.GetFileName(path).StartsWith(hash, StringComparison.Ordinal)).ToList())
            File.Delete(file);
    }

    /// <summary>States where this draft's page stands, making sure it is being drawn. <paramref name="now"/> draws it at once;
    /// otherwise the draw waits out the settle window and is filed only if <paramref name="current"/> still gives the hash.</summary>
    public DraftThumbnailState Ask(string draftFolder, string hash, bool now, Func<string> current, Func<CancellationToken, Task<byte[]>> document)
    {
        if (_renderer is NoThumbnails) return DraftThumbnailState.NoWord;
        // The disk check runs outside the lock so no file I/O holds up the queue.
        if (Cached(draftFolder, hash) != null) return DraftThumbnailState.Ready;
        using (_lock.EnterScope())
        {
            if (_noWord) return DraftThumbnailState.NoWord;
            // A failed hash stays failed for status polls until Changed or Redraw clears it.
            if (_failed.Contains(hash)) return DraftThumbnailState.Failed;
            Request(draftFolder, hash, now, current, document);
            return DraftThumbnailState.Drawing;
        }
    }

    /// <summary>A change to the draft: a page not drawn yet is asked for again, also where an earlier draw of it failed.</summary>
    public void Changed(string draftFolder, string hash, bool now, Func<string> current, Func<CancellationToken, Task<byte[]>> document)
    {
        if (_renderer is NoThumbnails || Cached(draftFolder, hash) != null) return;
        using (_lock.EnterScope())
        {
            // A change clears the failure so the same hash can be tried again.
            _failed.Remove(hash);
            Request(draftFolder, hash, now, current, document);
        }
    }

    private void Request(string draftFolder, string hash, bool now, Func<string> current, Func<CancellationToken, Task<byte[]>> document)
    {
        // Already being drawn, or already due to be drawn: asking again would redraw a page that is about to be filed anyway.
        if (_running is { Dropped: false } running && running.Key == draftFolder && running.Hash == hash) return;
        // A settling job with this hash is moved up only when the page is wanted now and the job
        // is not yet due.
        if (_pending.TryGetValue(draftFolder, out var job) && job.Hash == hash && (!now || job.Due <= DateTimeOffset.UtcNow)) return;
        // One job per draft: re-filing under a new hash replaces the old job.
        Enqueue(new Job(draftFolder, hash, DateTimeOffset.UtcNow + (now ? TimeSpan.Zero : Settle), document,
            drawn => Task.Run(() => KeepIfCurrent(draftFolder, hash, drawn, current)), current));
    }

    /// <summary>Drops everything filed and drawn for a draft's folder and asks for its page afresh.</summary>
    public void Redraw(string draftFolder, string hash, Func<string> current, Func<CancellationToken, Task<byte[]>> document)
    {
        if (_renderer is NoThumbnails) return;
        using (_lock.EnterScope())
        {
            // Without this, RunAsync would hand back the page kept in memory instead of drawing
            // again.
            _recent.RemoveAll(kept => kept.Hash == hash);
            _failed.Remove(hash);
            // A running draw of this draft still finishes, but files nothing.
            if (_running?.Key == draftFolder) _running.Dropped = true;
            _pending.Remove(draftFolder);
            try
            {
                if (Directory.Exists(Path.Combine(draftFolder, Folder))) Directory.Delete(Path.Combine(draftFolder, Folder), true);
            }
            catch (Exception failure) when (failure is IOException or UnauthorizedAccessException)
            { Log.Warn($"The draft's page 1 in {draftFolder} could not be dropped: {failure.Message}"); }
            // The fresh request waits out the settle window like any change.
            Request(draftFolder, hash, now: false, current, document);
        }
    }

    /// <summary>Drops a draft's job that has not started yet.</summary>
    public void Forget(string draftFolder)
    {
        // A job already running is untouched and may still file its page.
        using (_lock.EnterScope()) _pending.Remove(draftFolder);
    }

    /// <summary>Files a drawn page only while the draft still has the hash it was drawn for.</summary>
    private static void KeepIfCurrent(string draftFolder, string hash, TemplateThumbnail drawn, Func<string> current)
    {
        // This runs on the thread pool some time after the draw, so the draft is asked for its
        // hash at this point.
        if (current() != hash) return;
        try
        {
            Keep(draftFolder, hash, drawn);
        }
        catch (Exception failure) when (failure is IOException or UnauthorizedAccessException)
        { Log.Warn($"The draft's page 1 could not be kept in {draftFolder}: {failure.Message}"); }
    }

    /// <summary>Draws a document at once and hands the page to <paramref name="file"/>, with no check of a current hash.</summary>
    public void After(string key, string hash, Func<CancellationToken, Task<byte[]>> document, Func<TemplateThumbnail, Task> file)
    {
        // The job has no Current, so its hash never enters _failed and is never checked before it
        // is handed over. Its key shares the map with draft folders, so an equal key replaces that
        // draft's job.
        if (_renderer is NoThumbnails) return;
        using (_lock.EnterScope())
            Enqueue(new Job(key, hash, DateTimeOffset.UtcNow, document, file, null));
    }

    private void Enqueue(Job job)
    {
        // A job under the same key is replaced, whatever its hash or due time.
        _pending[job.Key] = job;
        // A worker sleeping until a later job wakes up and picks the earliest due job again.
        _wake.TrySetResult();
        // At most one worker runs. It clears _working under this lock only once the map is empty,
        // so a job added here is always picked up.
        if (_working) return;
        _working = true;
        _worker = Task.Run(WorkAsync);
    }

    private async Task WorkAsync()
    {
        while (true)
        {
            Job job;
            Task wait;
            using (_lock.EnterScope())
            {
                if (_pending.Count == 0)
                {
                    _working = false;
                    break;
                }
                // The job due first.
                job = _pending.Values.MinBy(waiting => waiting.Due);
                if (job.Due > DateTimeOffset.UtcNow)
                {
                    // A fresh source for each sleep, because the last one may already be complete.
                    _wake = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                    wait = _wake.Task;
                }
                else
                {
                    _pending.Remove(job.Key);
                    _running = job;
                    wait = null;
                }
            }
            if (wait != null)
            {
                var left = job.Due - DateTimeOffset.UtcNow;
                // Task.Delay rejects negative spans other than the infinite one, so a due time
                // just passed is clamped to zero.
                await Task.WhenAny(Task.Delay(left > TimeSpan.Zero ? left : TimeSpan.Zero), wait).ConfigureAwait(false);
                continue;
            }
            try
            {
                await RunAsync(job).ConfigureAwait(false);
            }
            catch (Exception failure) when (failure is not OutOfMemoryException)
            { Log.Warn($"Page 1 was not filed for {job.Key}: {failure.Message}", failure); }
            finally { using (_lock.EnterScope()) _running = null; }
        }
    }

    private async Task RunAsync(Job job)
    {
        TemplateThumbnail thumbnail;
        using (_lock.EnterScope())
            thumbnail = job.Hash == null ? null : _recent.FirstOrDefault(kept => kept.Hash == job.Hash).Item2;
        if (thumbnail == null)
        {
            byte[] document;
            try
            {
                // The budget limits making the document; the draw below gets its own budget.
                using var within = new CancellationTokenSource(Budget);
                document = await job.Document(within.Token).ConfigureAwait(false);
            }
            catch (Exception failure) when (failure is not OutOfMemoryException)
            {
                Log.Warn($"Page 1 of {job.Key} could not be made to draw: {failure.Message}", failure);
                using (_lock.EnterScope())
                    if (job.Hash != null && job.Current != null) _failed.Add(job.Hash);
                return;
            }
            // A null document files nothing and is not marked failed.
            if (document == null) return;
            var (drawn, noWord) = await TemplateThumbnails.DrawAsync(_renderer, job.Key, _ => Task.FromResult(document), Budget, CancellationToken.None).ConfigureAwait(false);
            using (_lock.EnterScope())
            {
                _noWord = noWord;
                // A page that could not be drawn is not retried on every status poll.
                if (job.Hash != null && job.Current != null && drawn == null) _failed.Add(job.Hash);
                if (job.Hash != null && drawn != null && !job.Dropped)
                {
                    _recent.Insert(0, (job.Hash, drawn));
                    // At most the four newest pages are held.
                    if (_recent.Count > 4) _recent.RemoveAt(_recent.Count - 1);
                }
            }
            thumbnail = drawn;
        }
        if (thumbnail == null) return;
        bool dropped;
        // Redraw may set Dropped while the draw runs.
        using (_lock.EnterScope()) dropped = job.Dropped;
        // The draft may have changed during the seconds the draw took.
        if (dropped || job.Current != null && job.Current() != job.Hash)
        {
            Log.Info($"Page 1 of {job.Key} drawn after the draft changed; dropped.");
            return;
        }
        await job.Done(thumbnail).ConfigureAwait(false);
    }

    /// <summary>
    /// Only the worker running at this call is awaited; a worker started afterwards is not.
    /// </summary>
    public Task IdleAsync() { using (_lock.EnterScope()) return _worker; }

    /// <summary>One page to draw.</summary>
    private sealed record Job(string Key, string Hash, DateTimeOffset Due,
        Func<CancellationToken, Task<byte[]>> Document, Func<TemplateThumbnail, Task> Done, Func<string> Current)
    {
        /// <summary>Set when the draft is redrawn while this job runs: the draw still goes, but the page is not kept.</summary>
        public bool Dropped { get; set; }
    }
}
