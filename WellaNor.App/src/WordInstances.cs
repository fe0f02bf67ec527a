using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using log4net;
using Microsoft.Office.Interop.Word;

namespace WellaNor.App;

/// <summary>
///     The copies of Word running in this session, found through the running object table: Word
///     registers itself there (under its class id) and each open document under its path. Each copy
///     comes once, keyed by its process id; the caller releases what it is handed.
/// </summary>
internal static class WordInstances
{
    private static readonly ILog Log = LogManager.GetLogger(typeof(WordInstances));

    /// <summary>The running object table name of Word.Application's class.</summary>
    private const string WordClass = "!{000209FF-0000-0000-C000-000000000046}";

    private static readonly string[] DocumentTypes = [".docx", ".docm", ".doc", ".dotx", ".dotm", ".dot", ".rtf"];

    public static IReadOnlyList<(int Pid, Application Word)> Running()
    {
        var found = new Dictionary<int, Application>();
        if (GetRunningObjectTable(0, out var table) != 0) return [];
        try
        {
            table.EnumRunning(out var monikers);
            CreateBindCtx(0, out var context);
            var one = new IMoniker[1];
            while (monikers.Next(1, one, IntPtr.Zero) == 0)
            {
                var moniker = one[0];
                try
                {
                    moniker.GetDisplayName(context, null, out var name);
                    var isWord = name.StartsWith(WordClass, StringComparison.OrdinalIgnoreCase);
                    if (!isWord && !DocumentTypes.Contains(Path.GetExtension(name), StringComparer.OrdinalIgnoreCase)) continue;
                    if (table.GetObject(moniker, out var running) != 0) continue;
                    // A document's own entry leads to the Word it is open in.
                    object? word = isWord ? running : ((dynamic)running).Application;
                    if (word is not Application application) continue;
                    var pid = ProcessOf(application);
                    if (pid == 0 || found.ContainsKey(pid)) Marshal.ReleaseComObject(application);
                    else found[pid] = application;
                }
                catch (COMException e)
                {
                    Log.Debug("A running object could not be read", e);
                }
                finally
                {
                    Marshal.ReleaseComObject(moniker);
                }
            }
            Marshal.ReleaseComObject(monikers);
            Marshal.ReleaseComObject(context);
        }
        finally
        {
            Marshal.ReleaseComObject(table);
        }
        return found.Select(each => (each.Key, each.Value)).ToList();
    }

    /// <summary>Word's process, from the window of its active document; 0 when it shows none.</summary>
    private static int ProcessOf(Application application)
    {
        try
        {
            int window = ((dynamic)application).ActiveWindow.Hwnd;
            GetWindowThreadProcessId(new IntPtr(window), out var pid);
            return (int)pid;
        }
        catch (Exception e) when (e is COMException or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException)
        {
            return 0;
        }
    }

    [DllImport("ole32.dll")]
    private static extern int GetRunningObjectTable(int reserved, out IRunningObjectTable table);

    [DllImport("ole32.dll")]
    private static extern int CreateBindCtx(int reserved, out IBindCtx context);

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(IntPtr window, out uint processId);
}
