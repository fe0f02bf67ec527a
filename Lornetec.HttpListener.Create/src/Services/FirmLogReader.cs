using System.Globalization;
using System.Text;

namespace Lornetec.HttpListener.Create.Services;

public sealed record class FirmLogRead(
    IReadOnlyList<FirmLogRecord> Records,
    int Files,
    int Skipped,
    bool Truncated);

/// <summary>
/// The firm's own shards, read back: every record from the folder within the
/// given time range, oldest first.
/// </summary>
/// <remarks>
/// Only month folders the range touches are opened (<c>yyyy-MM</c> folders only -
/// a folder someone keeps beside the shards is none of this). The count of shard
/// files read and of lines that were not records is returned with the records.
/// Each shard is read line by line and closed when the last line is read.
/// </remarks>
public static class FirmLogReader
{
    /// <summary>
    /// The most records one read carries: a wider range is answered with the
    /// first this many, and <see cref="FirmLogRead.Truncated"/> says records were
    /// left out.
    /// </summary>
    public const int MaxRows = 100000;

    /// <param name="events">What to keep, or none at all for every event.</param>
    /// <param name="maxRows">The most records the caller is handed.</param>
    public static FirmLogRead Read(string folder, DateTime fromUtc, DateTime untilUtc, IReadOnlyCollection<string>? events = null, int maxRows = MaxRows)
    {
        // No event filter ⇒ keep every parsed event; with one, keep only those.
        var keepEvents = events is { Count: > 0 } ? new HashSet<string>(events, StringComparer.Ordinal) : null;
        // A record sent twice from a half-finished flush is counted once.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var kept = new List<FirmLogRecord>();
        var shards = 0;
        var skipped = 0;

        foreach (var shard in Shards(folder, fromUtc, untilUtc))
        {
            shards++;

            foreach (var line in Lines(shard))
            {
                // Blank lines, such as those left by a shard's separator, are not counted as
                // skipped.
                if (line.Length == 0)
                    continue;

                if (FirmLogRecord.Parse(line) is not { } record)
                {
                    skipped++;
                    continue;
                }

                // The range is half-open: fromUtc included, untilUtc excluded.
                if (record.At < fromUtc || !(record.At < untilUtc))
                    continue;

                if (keepEvents is not null && !keepEvents.Contains(record.Event))
                    continue;

                if (!seen.Add(record.Id))
                    continue;

                kept.Add(record);
            }
        }

        // Times are whole milliseconds and may tie, so the Id gives the same order on every read.
        var ordered = kept.OrderBy(record => record.At).ThenBy(record => record.Id, StringComparer.Ordinal).ToList();

        // Truncated is true only when more than maxRows records matched. The oldest maxRows are
        // kept.
        return new(ordered.Count > maxRows ? [.. ordered.Take(maxRows)] : ordered, shards, skipped, ordered.Count > maxRows);
    }

    /// <summary>
    /// The shards of the month folders the range touches, whole each - the exact
    /// bounds are applied line by line.
    /// </summary>
    private static IEnumerable<string> Shards(string folder, DateTime fromUtc, DateTime untilUtc)
    {
        var first = FirmLog.MonthOf(fromUtc);
        // untilUtc is exclusive, so a range ending exactly on a month's first instant does not
        // open that month's folder.
        var last = FirmLog.MonthOf(untilUtc.AddTicks(-1));

        foreach (var directory in Directory
                     .EnumerateDirectories(folder)
                     .Order(StringComparer.Ordinal))
        {
            // Only folders this format writes (yyyy-MM) - a directory named
            // anything else is not this log's.
            var month = Path.GetFileName(directory);

            if (!DateTime.TryParseExact(month, "yyyy-MM", CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
                continue;

            // Ordinal comparison orders yyyy-MM correctly because both parts are zero-padded.
            if (string.CompareOrdinal(month, first) < 0 || string.CompareOrdinal(month, last) > 0)
                continue;

            foreach (var file in Directory
                         .EnumerateFiles(directory, "*.jsonl")
                         .Order(StringComparer.Ordinal))
                yield return file;
        }
    }

    /// <summary>
    /// Read-only, sharing writes and deletes, so a shard being appended to is
    /// still readable - one shard at a time.
    /// </summary>
    private static IEnumerable<string> Lines(string path)
    {
        // Sharing writes and deletes lets a writer keep appending while this shard is open.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete);

        using var reader = new StreamReader(stream, Encoding.UTF8);

        while (reader.ReadLine() is { } line)
            yield return line;
    }
}
