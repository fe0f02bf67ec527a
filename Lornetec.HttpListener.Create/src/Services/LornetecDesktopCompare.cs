using System.Diagnostics;
using Microsoft.Win32;

namespace Lornetec.HttpListener.Create.Services;

/// <summary>
/// Opens two Word files side by side in Lornetec Desktop through the "lornetec" link scheme.
/// </summary>
public sealed class LornetecDesktopCompare : IDesktopCompare
{
    private const string Handler = @"Software\Classes\lornetec\shell\open\command";

    /// <summary>
    /// Whether the "lornetec" scheme is registered, for the current user or for the whole machine.
    /// </summary>
    public bool IsInstalled =>
        Registry.CurrentUser.OpenSubKey(Handler) is not null ||
        Registry.LocalMachine.OpenSubKey(Handler) is not null;

    public void Open(string originalPath, string newPath)
    {
        var link = Link(originalPath, newPath);
        Process.Start(new ProcessStartInfo(link) { UseShellExecute = true })?.Dispose();
    }

    /// <summary>
    /// Escaping keeps spaces, "&amp;" and "=" in paths from splitting the query.
    /// </summary>
    public static string Link(string originalPath, string newPath) =>
        "lornetec://compare?old=" + Uri.EscapeDataString(originalPath) +
        "&new=" + Uri.EscapeDataString(newPath) + "&source=create";
}
