// Stand-in for CefSharp.ResourceHandler (the CefSharp package's handler answering a request with a stream):
// FromFilePath opens the file and keeps it with its media type for the browser to read.
namespace CefSharp;

public class ResourceHandler : IResourceHandler
{
    public Stream? Stream { get; set; }
    public string MimeType { get; set; } = "text/html";

    public static ResourceHandler FromFilePath(string fileName, string? mimeType = null) =>
        new() { Stream = File.OpenRead(fileName), MimeType = mimeType ?? "application/octet-stream" };

    public void Dispose() => Stream?.Dispose();
}
