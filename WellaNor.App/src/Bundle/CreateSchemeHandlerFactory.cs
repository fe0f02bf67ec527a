using CefSharp;

namespace WellaNor.App.Bundle;

/// <summary>
///     Serves the windows' pages under createapp://app/ from the bundle shipped beside the program
///     (the "app" folder); a path outside it, or a file that is not there, is not served.
/// </summary>
public sealed class CreateSchemeHandlerFactory : ISchemeHandlerFactory
{
    private static readonly Dictionary<string, string> Types = new(StringComparer.OrdinalIgnoreCase)
    {
        [".html"] = "text/html", [".js"] = "text/javascript", [".mjs"] = "text/javascript", [".css"] = "text/css",
        [".json"] = "application/json", [".svg"] = "image/svg+xml", [".png"] = "image/png", [".ico"] = "image/x-icon",
        [".woff2"] = "font/woff2", [".woff"] = "font/woff", [".map"] = "application/json",
    };

    /// <summary>The bundle's folder.</summary>
    public string Root { get; } = Path.Combine(AppContext.BaseDirectory, "app");

    /// <summary>Chromium's handler for a request under the scheme: the bundled file, or null (not found).</summary>
    public IResourceHandler? Create(IBrowser browser, IFrame frame, string schemeName, IRequest request) =>
        Resolve(request.Url) is { } file ? ResourceHandler.FromFilePath(file.Path, file.MimeType) : null;

    /// <summary>The file and media type for an address under createapp://app/; a folder gets its index.html.</summary>
    public (string Path, string MimeType)? Resolve(string address)
    {
        if (!Uri.TryCreate(address, UriKind.Absolute, out var uri) || !uri.Host.Equals("app", StringComparison.OrdinalIgnoreCase))
            return null;
        var relative = Uri.UnescapeDataString(uri.AbsolutePath).TrimStart('/');
        if (relative.Length == 0 || relative.EndsWith('/')) relative += "index.html";
        var root = Path.GetFullPath(Root + Path.DirectorySeparatorChar);
        var path = Path.GetFullPath(Path.Combine(root, relative));
        if (!path.StartsWith(root, StringComparison.OrdinalIgnoreCase) || !File.Exists(path)) return null;
        return (path, Types.GetValueOrDefault(Path.GetExtension(path), "application/octet-stream"));
    }
}
