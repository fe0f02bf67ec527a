namespace Lornetec.HttpListener.Create.Services;

using System.Diagnostics;

using Lornetec.Docx.Layout;
using Lornetec.Docx.Layout.Fonts;
using Lornetec.Docx.Rendering;
using Lornetec.Docx.Rendering.Painting;
using Lornetec.Docx.Rendering.Png;

using SkiaSharp;

using log4net;

/// <summary>
/// Page one of a document, drawn by the layout engine.
/// </summary>
public sealed class DocxLayoutThumbnailRenderer : ITemplateThumbnailRenderer
{
    private static readonly ILog Log = LogManager.GetLogger(typeof(DocxLayoutThumbnailRenderer));
    private static readonly PngRenderer Png = new PngRenderer(new PagePainter(SystemFontEnvironment.Shared, true, true, true));

    private const int Drawn = 1600;
    private const int Width = 160;

    // One draw at a time. Two threads running this engine paint different pages into one block of native
    // font and image memory, and the result is a document that looks painted and was not checked.
    private static readonly SemaphoreSlim One = DocxLayoutGate.One;

    public async Task<TemplateThumbnail?> RenderAsync(byte[] docx, CancellationToken cancellationToken)
    {
        // Page one is drawn 1600 pixels wide, then scaled down to 160 for the thumbnail.
        var pages = await PagesAsync(docx, 1, Drawn, cancellationToken).ConfigureAwait(false);
        // A document that lays out to no pages has no thumbnail.
        return pages.Pages.Count is 0 ? null : new TemplateThumbnail(pages.Pages[0], Scaled(pages.Pages[0], Width));
    }

    // The hi-res pages the editor swaps in. Clean here too, because a template with a revision or a
    // comment is exactly when the approved body is what is wanted.
    public static async Task<DrawnPages> PagesAsync(byte[] docx, int count, int width, CancellationToken cancellationToken)
    {
        // The wait is outside the try, so Release runs only after the semaphore was actually
        // taken. A cancelled wait throws without releasing.
        await One.WaitAsync(cancellationToken).ConfigureAwait(false);
        // The semaphore is held until the background draw finishes.
        try { return await Task.Run(() => Draw(docx, count, width, cancellationToken), cancellationToken).ConfigureAwait(false); }
        finally { One.Release(); }
    }

    private static DrawnPages Draw(byte[] docx, int count, int width, CancellationToken cancellationToken)
    {
        var clock = Stopwatch.StartNew();
        using var stream = new MemoryStream(TrackedChanges.Accepted(docx, out var revised), writable: false);

        // The accept-all has to happen on the bytes before the pipeline lays them out.
        var layout = new LayoutPipeline().Layout(stream, DraftLayout.Options, cancellationToken);
        var layedOut = clock.ElapsedMilliseconds;

        // Each draw gets its own temp directory, so concurrent callers never share page files.
        var directory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), $"create-pages-{Guid.NewGuid():N}")).FullName;
        try
        {
            var result = new List<byte[]>();
            // A count larger than the page count draws every page. Total still reports the full
            // count.
            foreach (var page in layout.Pages.Take(count))
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Dpi is width * 72 / page width, which yields width pixels when bounds are in
                // points. For 1600 wide on a 612-wide page that is about 188.2 dpi.
                var file = Path.Combine(directory, $"{page.PageNumber}.png");

                // Asked for in machine pixels on the page's own scale, so that this and the survey are
                // arithmetic on the same page and not two conventions for describing it.
                Png.RenderPage(page, file, RenderingOptions.Default with { Dpi = (float)(width * 72.0 / page.Bounds.Width) });
                result.Add(File.ReadAllBytes(file));
            }

            Log.Info($"Drew {result.Count} of {layout.Pages.Count} pages in {clock.ElapsedMilliseconds} ms (layout {layedOut} ms)");
            return new DrawnPages(result, layout.Pages.Count);
        }
        finally
        {
            // Only an IOException is swallowed here. Any other exception from the delete escapes.
            try { Directory.Delete(directory, recursive: true); } catch (IOException) { }
        }
    }

    private static byte[] Scaled(byte[] png, int width)
    {
        using var source = SKBitmap.Decode(png);

        // The same width gives the same proportion as the page it was drawn from.
        var height = (int)Math.Round(source.Height * (double)width / source.Width);
        using var bitmap = source.Resize(new SKImageInfo(width, height), new SKSamplingOptions(SKCubicResampler.Mitchell));
        using var image = SKImage.FromBitmap(bitmap);
        using var encoded = image.Encode(SKEncodedImageFormat.Png, 100);
        return encoded.ToArray();
    }
}

// What the editor swaps in for the page it was shown first: the drawn pages, and how many there are in
// all - so that "there are more" can be said before every page has crossed the wire.
public sealed record DrawnPages(IReadOnlyList<byte[]> Pages, int Total);
