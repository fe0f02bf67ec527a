namespace Lornetec.HttpListener.Create.Sources;

/// <summary>A file whose arrival is an event: a watcher creates it where discovery first succeeds
/// (<see cref="Note"/>), and anything that depends on it reads <see cref="Seen"/>, or subscribes to
/// <see cref="FirstSeen"/>.</summary>
public sealed class Marker(string markerPath)
{
    /// <summary>
    /// Null until first read or noted; after that it never changes for this instance.
    /// </summary>
    private bool? _seen;

    /// <summary>Whether a watcher has ever noted it. Read once and remembered: arrival, once noted, doesn't
    /// leave - every reader is a latch.</summary>
    public bool Seen => _seen ??= File.Exists(markerPath);

    /// <summary>Raised once, by the noting, the first time a watcher notes it.</summary>
    public event Action? FirstSeen;

    /// <summary>Note it where discovery has just succeeded - creates the file (the arrival) and raises
    /// <see cref="FirstSeen"/>. No-ops once taken, so it's safe to call on every discovery.</summary>
    public void Note()
    {
        // A file that is already present means the arrival belongs to an earlier run, so nothing
        // is raised.
        if (Seen)
            return;
        // The latch is set before the write, so a failed write still counts as noted here and
        // FirstSeen still fires. A later instance won't find the file, though.
        _seen = true;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(markerPath)!);
            File.WriteAllText(markerPath, DateTimeOffset.UtcNow.ToString("O"));
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }

        FirstSeen?.Invoke();
    }
}
