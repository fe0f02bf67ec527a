// Stand-in for CefSharp.IBrowser (the CefSharp package's handle on one Chromium browser); nothing here reads it.
namespace CefSharp;

public interface IBrowser
{
}
