using log4net;

namespace Lornetec.HttpListener.Create.Services;

/// <summary>A template's two thumbnails, large and small.</summary>
public sealed record TemplateThumbnail(byte[] Large, byte[] Small);

/// <summary>Asks each renderer in turn until one returns a thumbnail.</summary>
public sealed class FirstThumbnails(params ITemplateThumbnailRenderer[] renderers) : ITemplateThumbnailRenderer
{
    private static readonly ILog Log = LogManager.GetLogger(typeof(FirstThumbnails));

    public async Task<TemplateThumbnail?> RenderAsync(byte[] docx, CancellationToken cancellationToken)
    {
        // Only the last failure is kept to rethrow; earlier ones are only logged.
        Exception? failed = null;

        // Renderers are tried in the order given. With none, the result is null.
        foreach (var renderer in renderers)
        {
            try
            {
                // ConfigureAwait so the rest runs on the threadpool rather than the caller's context
                var image = await renderer.RenderAsync(docx, cancellationToken).ConfigureAwait(false);

                if (image != null)
                {
                    return image;
                }
            }
            // An engine that gave up cleanly looks exactly like one that threw: not drawn, so ask
            // the next. Cancellation and exhaustion are not that, and must not be swallowed here
            catch (Exception error) when (error is not OperationCanceledException and not OutOfMemoryException)
            {
                Log.Warn($"{renderer.GetType().Name} could not draw page 1: {error.Message}");
                failed = error;
            }
        }

        // Everything failing is an error, not a template with nothing to draw
        if (failed is not null)
        {
            // If one renderer threw and the ones after it returned null, the result is still this
            // error.
            throw failed;
        }

        // Reached only when every renderer returned null without throwing.
        return null;
    }
}

/// <summary>Produces no thumbnails, and tells the caller there are none rather than failing.</summary>
public sealed class NoThumbnails : ITemplateThumbnailRenderer
{
    public static readonly NoThumbnails Instance = new();

    public Task<TemplateThumbnail?> RenderAsync(byte[] docx, CancellationToken cancellationToken)
        => Task.FromResult<TemplateThumbnail?>(null);
}
