// Stand-in for CefSharp.LogSeverity (the CefSharp package's Chromium log levels).
namespace CefSharp;

public enum LogSeverity
{
    Error,
}
