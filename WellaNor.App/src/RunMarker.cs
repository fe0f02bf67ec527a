namespace WellaNor.App;

/// <summary>
/// A marker file on the disk that is there while a copy of the app runs.
/// </summary>
internal sealed class RunMarker
{
    private readonly string path;

    public RunMarker(string path) => this.path = path;

    /// <summary>Writes the marker and returns whether it was already there.</summary>
    public bool Begin()
    {
        // Existence is checked before writing. True means a marker left by another running copy,
        // or by one that never reached End.
        var waiting = File.Exists(this.path);
        WriteMarker(() => File.WriteAllText(this.path, string.Empty));
        return waiting;
    }

    /// <summary>Removes the marker.</summary>
    public void End() => WriteMarker(() => File.Delete(this.path));

    private static void WriteMarker(Action action)
    {
        try
        {
            // When an IO or access error is swallowed, Begin still returns its existence check and
            // End leaves the file in place.
            action();
        }
        catch (Exception marker) when (marker is IOException or UnauthorizedAccessException)
        {
            // The marker is best effort.
        }
    }
}
