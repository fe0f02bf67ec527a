// Stand-in for CefSharp.WinForms.CefSettings (the CefSharp.WinForms package's start-up settings for Chromium).
namespace CefSharp.WinForms;

public sealed class CefSettings
{
    private readonly List<CefCustomScheme> _schemes = new();

    public string CachePath { get; set; } = "";
    public LogSeverity LogSeverity { get; set; }
    public string LogFile { get; set; } = "";
    public int RemoteDebuggingPort { get; set; }
    public IDictionary<string, string> CefCommandLineArgs { get; } = new Dictionary<string, string>();

    /// <summary>
    /// This only keeps the scheme in a list; in CefSharp, Cef.Initialize registers it with
    /// Chromium.
    /// </summary>
    public void RegisterScheme(CefCustomScheme scheme) => _schemes.Add(scheme);
}
