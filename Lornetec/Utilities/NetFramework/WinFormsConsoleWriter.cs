using System.Runtime.InteropServices;

namespace Lornetec.Utilities.NetFramework;

/// <summary>
/// Lets a windowed program write to the console it was started from: on Windows it attaches to
/// the parent process's console for its lifetime. Elsewhere the standard streams are already there.
/// </summary>
public sealed class WinFormsConsoleWriter : IDisposable
{
    private const int AttachParentProcess = -1;
    private readonly bool _attached;

    public WinFormsConsoleWriter()
    {
        _attached = OperatingSystem.IsWindows() && AttachConsole(AttachParentProcess);
    }

    /// <summary>
    /// Writes to <paramref name="writer"/>, standard output when none is given.
    /// </summary>
    public void WriteLine(string text, TextWriter? writer = null)
    {
        writer ??= Console.Out;
        writer.WriteLine(text);
        writer.Flush();
    }

    public void Dispose()
    {
        if (_attached)
        {
            FreeConsole();
        }
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool AttachConsole(int processId);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool FreeConsole();
}
