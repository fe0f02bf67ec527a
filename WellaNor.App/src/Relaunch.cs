using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using log4net;

namespace WellaNor.App;

/// <summary>
/// Starts a second copy of the app that waits for this process to exit before it goes on.
/// </summary>
internal static class Relaunch
{
    private static readonly ILog Log = LogManager.GetLogger(typeof(Relaunch));

    /// <summary>The switch that asks the new copy to wait; the process id follows it.</summary>
    public const string WaitForExit = "--wait-for-exit";

    /// <summary>How long the replacement waits for the old process.</summary>
    public static readonly TimeSpan Wait = TimeSpan.FromSeconds(60);
    /// <summary>Starts the replacement, which waits for this process to exit.</summary>
    public static void Start()
    {
        Log.Info($"Starting again after process {Environment.ProcessId} exits");
        try
        {
            // ProcessPath is this same executable, so the new copy runs the same build. Each
            // ArgumentList entry is passed to it as its own argument.
            var launch = new ProcessStartInfo(Environment.ProcessPath!)
            {
                ArgumentList =
                {
                    WaitForExit,
                    Environment.ProcessId.ToString(CultureInfo.InvariantCulture),
                },
                UseShellExecute = false,
            };
            // Disposing only releases this handle. The new copy keeps running while this process
            // goes on to exit.
            using var process = Process.Start(launch);
        }
        catch (Win32Exception launchFailed)
        {
            // The failure is logged and not rethrown, so the caller goes on as if the start had
            // worked.
            Log.Error("Could not start again; start WellaNor from the Start menu", launchFailed);
        }
    }

    /// <summary>
    /// Waits for the process the arguments name, if they ask for it, and returns the
    /// arguments without the wait switch and its process id.
    /// </summary>
    public static string[] WaitIfAsked(string[] args, TimeSpan timeout, string? sameAs = null)
    {
        var at = Array.IndexOf(args, WaitForExit);
        // With no switch, or a switch with no id after it, the arguments come back unchanged,
        // switch included.
        if (at < 0 || at + 1 == args.Length)
        {
            return args;
        }
        // NumberStyles.None accepts digits only, with no sign or spaces. An id that fails to parse
        // skips the wait, but both tokens are still removed.
        if (int.TryParse(args[at + 1], NumberStyles.None, CultureInfo.InvariantCulture, out var pid))
        {
            WaitFor(pid, timeout, sameAs ?? Process.GetCurrentProcess().ProcessName);
        }
        // Only the first switch is removed. For example, ["a", "--wait-for-exit", "123", "b"]
        // becomes ["a", "b"].
        return [.. args[..at], .. args[(at + 2)..]];
    }

    private static void WaitFor(int pid, TimeSpan timeout, string sameAs)
    {
        try
        {
            using var process = Process.GetProcessById(pid);
            // The name is matched because process ids get reused.
            if (string.Equals(process.ProcessName, sameAs, StringComparison.OrdinalIgnoreCase))
            {
                // The boolean result is ignored, so once the timeout passes the new copy goes on
                // even if the old one still runs.
                process.WaitForExit(timeout);
            }
        }
        catch (ArgumentException)
        {
            // No such pid: the process is already gone, which is what is awaited.
        }
        catch (InvalidOperationException)
        {
            // Same.
        }
    }
}
