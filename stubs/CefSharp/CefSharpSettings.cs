// Stand-in for CefSharp.CefSharpSettings (the CefSharp package's process-wide switches, set before Cef.Initialize).
namespace CefSharp;

public static class CefSharpSettings
{
    public static bool ShutdownOnExit { get; set; } = true;
    public static bool ConcurrentTaskExecution { get; set; }
}
