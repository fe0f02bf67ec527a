// Stand-in for the maker's Word page renderer (Lornetec.Docx.Rendering.Html): a page as SVG for the preview.
// The stand-in draws a blank page of the page's size.
using System.Globalization;
using Lornetec.Docx.Layout.Engine;

namespace Lornetec.Docx.Rendering.Html;

public static class HtmlRenderer
{
    /// <summary>The style the page SVGs' layers share.</summary>
    public const string SvgLayerCss = "svg .page{fill:#fff}";

    /// <summary>The page as an SVG element, its ids starting with <paramref name="idPrefix"/>.</summary>
    public static string RenderPageSvg(PageFrame page, string idPrefix)
    {
        var width = page.Bounds.Width.ToString(CultureInfo.InvariantCulture);
        var height = page.Bounds.Height.ToString(CultureInfo.InvariantCulture);
        return $"<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"{width}\" height=\"{height}\" viewBox=\"0 0 {width} {height}\">"
            + $"<rect id=\"{idPrefix}page\" class=\"page\" width=\"{width}\" height=\"{height}\"/></svg>";
    }
}
