// Stand-in for the maker's Word page renderer (Lornetec.Docx.Rendering): how a page is drawn to an image.
namespace Lornetec.Docx.Rendering;

public sealed record RenderingOptions
{
    public static RenderingOptions Default { get; } = new();

    /// <summary>Pixels to the inch; a page's points are 1/72 inch.</summary>
    public float Dpi { get; init; } = 96;
}
