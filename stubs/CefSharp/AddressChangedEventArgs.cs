// Stand-in for CefSharp.AddressChangedEventArgs (the CefSharp package's news of the address a browser reached).
namespace CefSharp;

public class AddressChangedEventArgs(string address) : EventArgs
{
    public string Address { get; } = address;
}
