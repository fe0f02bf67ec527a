// Stand-in for CefSharp.JavascriptMessageReceivedEventArgs (the CefSharp package's message a page posted with
// CefSharp.PostMessage).
namespace CefSharp;

public class JavascriptMessageReceivedEventArgs(object? message) : EventArgs
{
    public object? Message { get; } = message;
}
