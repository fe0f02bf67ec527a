namespace Lornetec.HttpListener.Create.Services;

/// <summary>One row of the pane log. <see cref="At"/> keeps the moment the entry was stamped.
/// <see cref="Level"/> is error · warn · info.</summary>
public sealed record PaneLogEntry(DateTimeOffset At, string Level, string Source, string Message);

/// <summary>
/// The bounded, ordered pane log. A narrow lock guards the list only.
/// </summary>
public sealed class PaneLog
{
    public const int Capacity = 200;
    public const int MessageLimit = 2000;
    public const int SourceLimit = 40;

    /// The source whose info entries are kept.
    public const string BootSource = "boot";

    /// Keeps error and warn entries and info entries from the boot source; every other entry,
    /// and any entry with a blank message, is ignored.
    public void Add(PaneLogEntry entry)
    {
        var level = entry.Level is "error" or "warn"
            || (entry.Level == "info" && entry.Source == BootSource)
                ? entry.Level : null;
        if (level is null || string.IsNullOrWhiteSpace(entry.Message))
            return;

        // A blank source becomes "pane". Both fields are capped after line endings are flattened,
        // so a 2500-character message keeps its first 2000 characters.
        PaneLogEntry bounded = entry with
        {
            Source = Cap(string.IsNullOrWhiteSpace(entry.Source) ? "pane" : entry.Source, SourceLimit),
            Message = Cap(entry.Message, MessageLimit),
        };
        lock (_lock)
        {
            _entries.AddLast(bounded);
            // Once the count passes Capacity, the oldest entries are dropped. The 201st entry
            // removes the first one.
            while (_entries.Count > Capacity)
                _entries.RemoveFirst();
        }
        // Logging happens outside the lock, so writing to log4net never holds up other adds or
        // readers.
        switch (level)
        {
            case "error":
                Log.Error(bounded.Source + ": " + bounded.Message);
                break;
            case "warn":
                Log.Warn(bounded.Source + ": " + bounded.Message);
                break;
            default:
                Log.Info(bounded.Source + ": " + bounded.Message);
                break;
        }
    }

    /// Oldest-first snapshot.
    public IReadOnlyList<PaneLogEntry> Entries
    {
        get
        {
            // The list is copied under the lock, so callers can enumerate it while new entries
            // keep arriving.
            lock (_lock)
                return [.. _entries];
        }
    }

    /// One line, capped: a multi-line message must not become a second row.
    private static string Cap(string text, int limit)
    {
        // A "\r\n" pair becomes one space, so the limit counts characters after flattening.
        var one = text.ReplaceLineEndings(" ");
        return one.Length <= limit ? one : one[..limit];
    }

    private readonly LinkedList<PaneLogEntry> _entries = [];
    private readonly Lock _lock = new();

    // Each kept entry is also written to the log4net log.
    private static readonly log4net.ILog Log =
        log4net.LogManager.GetLogger("WellaNor.Pane");
}
