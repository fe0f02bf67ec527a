// Stand-in for CefSharp.CefCustomScheme (the CefSharp package's description of a custom URL scheme).
namespace CefSharp;

public sealed class CefCustomScheme
{
    public string SchemeName { get; set; } = "";
    public string DomainName { get; set; } = "";
    public ISchemeHandlerFactory? SchemeHandlerFactory { get; set; }
    public bool IsStandard { get; set; }
    public bool IsLocal { get; set; }
    public bool IsDisplayIsolated { get; set; }
    public bool IsSecure { get; set; }
    public bool IsCorsEnabled { get; set; }
    public bool IsFetchEnabled { get; set; }
}
