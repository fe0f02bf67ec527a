using System.IO;

namespace WellaNor.App;

internal static partial class Program
{
    /// <summary>Opens a folder in Explorer, creating it first, the routine every folder entry point shares.</summary>
    public static void OpenFolder(string path)
    {
        // Creating the folder does nothing when it already exists. Shell execute is needed to open
        // a folder, and it is off by default on .NET.
        Directory.CreateDirectory(path);
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = path, UseShellExecute = true });
    }
}
