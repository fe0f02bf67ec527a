using System.IO;

namespace WellaNor.App;

internal static partial class Program
{
    /// <summary>Moves an older copy's data folder to <see cref="DataRoot"/>, unless the new folder already exists or the old one is an install.</summary>
    static void MoveLegacyDataRoot()
    {
        var legacy = LegacyDataRoot;
        // DataRoot is never overwritten. An Update.exe marks the old folder as an install, which
        // is left in place.
        if (Directory.Exists(DataRoot) || !Directory.Exists(legacy) || File.Exists(Path.Combine(legacy, "Update.exe")))
        {
            return;
        }

        // Directory.Move fails when the destination's parent is missing, so Lornetec is created
        // first.
        Directory.CreateDirectory(Path.GetDirectoryName(DataRoot)!);
        Directory.Move(legacy, DataRoot);
    }
}
