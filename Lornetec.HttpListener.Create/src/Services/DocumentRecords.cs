namespace Lornetec.HttpListener.Create.Services;

using System.Text.Json;

using Lornetec.HttpListener.Create.Models;

/// <summary>
/// Where a document came from and where it went. Filing is the whole story here: a finished document
/// is a file somewhere else, and this is what makes that file a document again once it is opened back
/// in.
/// </summary>
public sealed record DocumentRecord
{
    public required string DocId { get; init; }
    public required string TemplateId { get; init; }
    public required int TemplateVersion { get; init; }
    public string? LibraryId { get; init; }
    public string? MatterId { get; init; }
    public string? AuthorId { get; init; }
    public required DateTimeOffset CreatedOn { get; init; }

    public DateTimeOffset? UsedOn { get; init; }

    // Where this document most recently was. Sorting on the creation date would put the second agreement
    // of a transaction behind the form it was made from, where nobody will look for it.
    [System.Text.Json.Serialization.JsonIgnore]
    public DateTimeOffset LastUsed => UsedOn ?? CreatedOn;

    public string? RemadeFrom { get; init; }

    public string? CompanionOf { get; init; }

    public string? MadeFrom { get; init; }

    public string? Copy { get; init; }

    //   Filed
    //     A finished document holds the filer's location rather than ours, which is why every one of these is owned
    //     by the record and none of them by the file behind it.
    public string? FiledTo { get; init; }
    public string? FiledName { get; init; }
    public string? FiledUrl { get; init; }
    public string? FiledLocator { get; init; }
    public string? FiledConnection { get; init; }
    public string? FiledFolder { get; init; }

    // Hidden rather than gone: the record stays on disk and can still be found by its id.
    public bool HiddenFromRecent { get; init; }
}

/// <summary>
/// One small file per document. There is no database here and there will not be one just for this: a
/// Recent list is the same shape as the catalogue - a directory the backend can welcome a copy of -
/// and a file per document keeps two filers from writing the same line.
/// </summary>
public sealed class DocumentRecords
{
    private readonly string _root;

    public string Root => _root;

    public DocumentRecords(string root)
    {
        _root = root;
        Directory.CreateDirectory(root);
    }

    public void Save(DocumentRecord document)
    {
        // Writing the record and taking the rest off under the same lock means two documents finishing at
        // much the same time still leave no more than twenty: the second sees the first.
        lock (_writing)
        using (Hold())
        {
            AtomicFile.WriteAllText(PathFor(document.DocId), JsonSerializer.Serialize(document, CreateJson.Options));
            // The record just written is left out and counts as one of the twenty, so only
            // nineteen others survive. With twenty on disk and a new one saved, the oldest other
            // record by LastUsed is removed. The new record stays whatever its date.
            foreach (var kept in ReadAll().Where(kept => kept.DocId != document.DocId).Skip(Kept - 1))
            {
                // A file that cannot be removed is left for the sweep that List starts, and the
                // rest of the loop carries on.
                try { Remove(kept.DocId); }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
            }
        }
    }

    public const int Kept = 20;

    public IReadOnlyList<DocumentRecord> List()
    {
        var all = ReadAll();
        // Twenty or fewer means nothing is past the cut, so no sweep is started.
        if (all.Count <= Kept) return all;

        // The slice is all that is kept of the answer - everything past it is forgotten below - so giving it
        // back is all a reader is owed.
        if (Interlocked.CompareExchange(ref _forgetting, 1, 0) == 0) Task.Run(ForgetBeyondKept);
        // These are the twenty newest by LastUsed, the same order the sweep cuts on.
        return all[..Kept];
    }

    // One at a time: a sweep that is already running is the same sweep, and two of them running
    // would only be the same Remove twice.
    private int _forgetting;
    private readonly Lock _writing = new();

    private void ForgetBeyondKept()
    {
        // The flag is cleared in finally, even when taking the store lock throws. Without that, no
        // later List could start another sweep.
        try
        {
            lock (_writing)
            using (Hold())
            {
                foreach (var forgotten in ReadAll().Skip(Kept))
                {
                    try { Remove(forgotten.DocId); }
                    catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
                }
            }
        }
        catch (IOException) { /* the next list asks again */ }
        finally { Volatile.Write(ref _forgetting, 0); }
    }

    // Shared with the file writer: this lock is what keeps a sweep from taking a file away under a write.
    private StoreLock Hold() => StoreLock.Hold(_root, StoreLock.ForWrite);

    /// <summary>
    /// A file that cannot be read or parsed becomes null in Read and is dropped here. It is neither
    /// counted toward the twenty nor removed by a sweep.
    /// </summary>
    private List<DocumentRecord> ReadAll() =>
        !Directory.Exists(_root)
            ? []
            : Directory.EnumerateFiles(_root, "*.json").Select(Read).OfType<DocumentRecord>()
                .OrderByDescending(document => document.LastUsed).ToList();

    // Forgetting is deleting the record - an id with no record behind it is, from here on, an id the server
    // does not know.
    public bool Remove(string docId)
    {
        // An id that is not safe returns false rather than throwing, as PathFor would.
        if (!IsSafeId(docId)) return false;

        // Gone already is as forgotten as being removed: what the caller is owed is that the id stops
        // working, not that this call was the one that did it.
        var path = PathFor(docId);
        if (!File.Exists(path)) return false;
        File.Delete(path);
        return true;
    }

    /// <summary>
    /// Hiding a document is rewriting its record, not deleting it, so it
    /// writes under the same lock as the sweep.
    /// </summary>
    public bool Hide(string docId)
    {
        lock (_writing)
        using (Hold())
        {
            var record = Find(docId);
            // A missing, unreadable or unsafe id all come back from Find as null, so they all
            // report false.
            if (record is null) return false;
            // A record that is already hidden is not rewritten, but the call still reports true.
            if (!record.HiddenFromRecent)
                AtomicFile.WriteAllText(PathFor(docId), JsonSerializer.Serialize(record with { HiddenFromRecent = true }, CreateJson.Options));
            return true;
        }
    }

    /// <summary>
    /// This works from List, so only the newest twenty are hidden, and it may start a sweep. Each
    /// Hide takes the lock on its own.
    /// </summary>
    public int HideAll() => List().Where(record => !record.HiddenFromRecent).Count(record => Hide(record.DocId));

    public DocumentRecord? Find(string docId)
    {
        if (!IsSafeId(docId)) return null;
        var path = PathFor(docId);
        return File.Exists(path) ? Read(path) : null;
    }

    private static DocumentRecord? Read(string path)
    {
        try { return JsonSerializer.Deserialize<DocumentRecord>(AtomicFile.ReadAllText(path), CreateJson.Stored); }
        catch (Exception error) when (error is JsonException or IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>
    /// Save calls this without checking first, so an unsafe id makes Save throw ArgumentException.
    /// </summary>
    private string PathFor(string docId) =>
        IsSafeId(docId) ? Path.Combine(_root, docId + ExtensionOf) : throw new ArgumentException($"'{docId}' is not a document id.", nameof(docId));

    // The id is put in a path, so it cannot be allowed to be one.
    internal static bool IsSafeId(string docId) => docId.Length > 0 && docId.All(c => char.IsAsciiLetterOrDigit(c) || c == '-');

    /// <summary>
    /// Must stay in step with the "*.json" pattern ReadAll enumerates.
    /// </summary>
    private const string ExtensionOf = ".json";
}
