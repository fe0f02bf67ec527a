// Stand-in for the maker's Word layout engine (Lornetec.Docx.Layout): what one layout returns.
using Lornetec.Docx.Layout.Engine;

namespace Lornetec.Docx.Layout;

public sealed class LayoutResult(IReadOnlyList<PageFrame> pages, SourceMap sourceMap)
{
    public IReadOnlyList<PageFrame> Pages { get; } = pages;

    /// <summary>Empty unless the options asked to record sources.</summary>
    public SourceMap SourceMap { get; } = sourceMap;
}
