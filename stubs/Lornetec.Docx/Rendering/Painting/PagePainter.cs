// Stand-in for the maker's Word page renderer (Lornetec.Docx.Rendering.Painting): what paints a page's content.
// The stand-in's pages are blank, so it paints nothing and its settings change nothing.
using Lornetec.Docx.Layout.Fonts;

namespace Lornetec.Docx.Rendering.Painting;

public sealed class PagePainter
{
    public PagePainter(SystemFontEnvironment fonts, bool antialias, bool images, bool shapes)
    {
    }
}
