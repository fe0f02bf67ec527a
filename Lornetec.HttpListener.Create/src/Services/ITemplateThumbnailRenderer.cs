using System.Threading;
using System.Threading.Tasks;

namespace Lornetec.HttpListener.Create.Services;

// Renders a template's first page as a small image.
public interface ITemplateThumbnailRenderer
{
    /// <summary>
    /// Takes the whole file as bytes; the caller's token can abandon a slow render.
    /// </summary>
    Task<TemplateThumbnail> RenderAsync(byte[] docx, CancellationToken cancellationToken);
}
