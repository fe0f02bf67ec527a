// Stand-in for CefSharp.ISchemeHandlerFactory (the CefSharp package's factory of handlers for a custom scheme).
// The code here only passes factories on, so the stand-in has no members.
namespace CefSharp;

public interface ISchemeHandlerFactory
{
}
