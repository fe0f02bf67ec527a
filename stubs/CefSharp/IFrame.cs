// Stand-in for CefSharp.IFrame (the CefSharp package's handle on one frame of a page); nothing here reads it.
namespace CefSharp;

public interface IFrame
{
}
