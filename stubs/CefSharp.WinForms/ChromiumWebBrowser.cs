// Stand-in for CefSharp.WinForms.ChromiumWebBrowser (the CefSharp.WinForms package's Chromium browser control).
// A plain Windows Forms control: when its window is made it reports the address it was given as reached, as
// Chromium does on its first navigation; it renders no page, runs no script, and so never receives a message.
using System.Windows.Forms;

namespace CefSharp.WinForms;

public class ChromiumWebBrowser : Control
{
    public ChromiumWebBrowser(string address) => Address = address;

    public string Address { get; private set; }

    public event EventHandler<AddressChangedEventArgs>? AddressChanged;

    public event EventHandler<JavascriptMessageReceivedEventArgs>? JavascriptMessageReceived;

    /// <summary>Calls a function of the page with the arguments; with no engine here the call goes nowhere.</summary>
    public void ExecuteScriptAsync(string methodName, params object[] args)
    {
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        AddressChanged?.Invoke(this, new AddressChangedEventArgs(Address));
    }
}
