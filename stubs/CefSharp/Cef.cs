// Stand-in for CefSharp's Cef (the CefSharp package's process-wide Chromium start and state).
// Initialize takes the settings and marks CEF started; it starts no browser process.
namespace CefSharp;

public static class Cef
{
    public static bool? IsInitialized { get; private set; }

    public static bool Initialize(CefSharp.WinForms.CefSettings settings, bool performDependencyCheck)
    {
        if (IsInitialized == true)
        {
            throw new InvalidOperationException("Cef.Initialize can only be called once per process.");
        }

        IsInitialized = true;
        return true;
    }
}
