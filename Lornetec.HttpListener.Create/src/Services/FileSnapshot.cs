namespace Lornetec.HttpListener.Create.Services;

/// <summary>A value loaded from files, re-read only while the files say they changed.</summary>
/// <remarks>
/// Thread-safe: readers of a current value never block each other, and a rewrite that lands
/// while the new value is being read is picked up by the next check instead of keeping the old
/// value. TOCTOU between the check and the read is accepted - the next check reloads.
/// </remarks>
public sealed class FileSnapshot<T>(Func<T> read, params string[] paths) where T : class
{
    private readonly Func<T> _read = read;
    private readonly string[] _paths = paths;
    private volatile Taken? _last;
    private readonly Lock _reading = new();

    /// <summary>Re-read when the stamps differ, otherwise return the snapshot.</summary>
    public T Value
    {
        get
        {
            if (Current() is { } snapshot)
            {
                return snapshot;
            }
            using var reading = _reading.EnterScope();
            // Another caller may have loaded while this one waited for the lock.
            if (Current() is { } loaded)
            {
                return loaded;
            }
            // Stamps are taken before the read, so a rewrite during the read leaves stamps that no
            // longer match and the next check reloads.
            var stamps = Stamps();
            var value = _read();
            // A throwing read keeps the old snapshot, and the next caller tries again.
            _last = new Taken(stamps, value);
            return value;
        }
    }

    private T? Current()
    {
        // A missing file stamps as null, so a file appearing or vanishing also counts as a change.
        return _last is { } last && last.Stamps.SequenceEqual(Stamps()) ? last.Value : null;
    }

    private Nullable<FileStamp>[] Stamps()
    {
        return [.. _paths.Select(FileStamp.Of)];
    }

    private sealed record Taken(Nullable<FileStamp>[] Stamps, T Value);
}
