using Lornetec.HttpListener.Create.Configuration;
using Lornetec.HttpListener.Create.Extensibility;

namespace Lornetec.HttpListener.Create.Services;

/// <summary>
/// What picking Microsoft 365 means and asks for. It covers filing to it, a
/// template library read from a URL, and a matter list on a site. Each is
/// chosen on its own.
/// </summary>
public static class Microsoft365Use
{
    public static bool Filing(IDmsTarget dms) => dms.Id == "microsoft365";

    /// <summary>
    /// The trimmed value must be an absolute http or https URL. A relative path, another scheme or
    /// a missing value leaves the library off.
    /// </summary>
    public static bool TemplateLibrary(ICreateSettings settings) =>
        Uri.TryCreate(settings.Get("templateLibrary")?.Trim(), UriKind.Absolute, out var url) &&
            url.Scheme is "http" or "https";

    /// <summary>
    /// Both the site and the list must be set. Either one alone leaves the matter list off.
    /// </summary>
    public static bool MatterList(ICreateSettings settings) =>
        settings.Get("matterList.site") != null && settings.Get("matterList.list") != null;

    public static bool Any(IDmsTarget dms, ICreateSettings settings) =>
        Filing(dms) || TemplateLibrary(settings) || MatterList(settings);
}
