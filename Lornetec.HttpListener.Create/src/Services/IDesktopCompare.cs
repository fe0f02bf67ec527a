namespace Lornetec.HttpListener.Create.Services;

// Opens the compare tool the firm already owns (Word's "Compare Documents") on a
// pair of saved files.
public interface IDesktopCompare
{
    /// True when this computer has the tool to run (Word present on Windows).
    bool IsInstalled { get; }

    /// Launches the tool on one original and one new file.
    void Open(string originalPath, string newPath);
}
