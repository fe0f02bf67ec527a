// Stand-in for CefSharp.ISchemeHandlerFactory (the CefSharp package's factory of handlers for a custom scheme):
// Chromium asks it for a handler for each request under the scheme; null lets the request fail as not found.
namespace CefSharp;

public interface ISchemeHandlerFactory
{
    IResourceHandler? Create(IBrowser browser, IFrame frame, string schemeName, IRequest request);
}
