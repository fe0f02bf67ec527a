// Stand-in for CefSharp.IResourceHandler (the CefSharp package's answer to one request under a custom scheme).
// Only Chromium reads it, and no Chromium runs here, so it has no members.
namespace CefSharp;

public interface IResourceHandler : IDisposable
{
}
