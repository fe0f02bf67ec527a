// Stand-in for CefSharp.IRequest (the CefSharp package's view of one request the browser makes): its address.
namespace CefSharp;

public interface IRequest
{
    string Url { get; }
}
