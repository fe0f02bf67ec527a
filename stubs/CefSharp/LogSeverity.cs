// Stand-in for CefSharp.LogSeverity (the CefSharp package's Chromium log levels).
namespace CefSharp;

public enum LogSeverity
{
    Default,
    Verbose,
    Info,
    Warning,
    Error,
    Fatal,
    Disable = 99
}
