namespace Lornetec.HttpListener.Create.Configuration;

public static partial class TemplatePublishing
{
    /// <summary>The thumbnail files beside a version or submission: the small one is written first, so a copy that has
    /// <see cref="LargeThumbnail"/> has both.</summary>
    public const string SmallThumbnail = "thumbnail-small.png";

    public const string LargeThumbnail = "thumbnail.png";

    /// <summary>Writes a thumbnail into <paramref name="folder"/> without overwriting: false when one is already there.</summary>
    public static async Task<bool> CreateThumbnailAsync(ILibraryPublisher library, string folder, Services.TemplateThumbnail drawn, CancellationToken cancellationToken) =>
        await library.CreateAsync($"{folder}/{SmallThumbnail}", drawn.Small, cancellationToken).ConfigureAwait(false)
        && await library.CreateAsync($"{folder}/{LargeThumbnail}", drawn.Large, cancellationToken).ConfigureAwait(false);

    /// <summary>Files a thumbnail drawn later for a published version, without overwriting: false when the version
    /// already has one.</summary>
    public static Task<bool> FileLateThumbnailAsync(ILibraryPublisher library, string templateId, int version,
        Services.TemplateThumbnail drawn, CancellationToken cancellationToken) =>
        CreateThumbnailAsync(library, $"{templateId}/versions/{version.ToString(System.Globalization.CultureInfo.InvariantCulture)}", drawn, cancellationToken);

    /// <summary>Files a thumbnail for what was just written; what it is for stands without it, so a refusal is logged, not thrown.</summary>
    public static async Task FileThumbnailAsync(ILibraryPublisher library, string folder, Services.TemplateThumbnail thumbnail, CancellationToken cancellationToken)
    {
        try
        {
            if (!await CreateThumbnailAsync(library, folder, thumbnail, cancellationToken).ConfigureAwait(false))
            {
                Log.Info($"{folder} already has a thumbnail; it is kept.");
            }
        }
        catch (Exception exception) when (exception is LibraryWriteException or IOException or UnauthorizedAccessException)
        {
            Log.Warn($"The thumbnail for {folder} could not be filed; it is drawn again when next shown.", exception);
        }
    }
}
