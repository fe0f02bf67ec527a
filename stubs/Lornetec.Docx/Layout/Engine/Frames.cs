// Stand-in for the maker's Word layout engine (Lornetec.Docx.Layout.Engine): the laid-out frames a page is made of,
// with only the members DraftLayout and the thumbnail renderer read. Bounds are in points from the page's top left.
namespace Lornetec.Docx.Layout.Engine;

public readonly record struct LayoutRect(double X, double Y, double Width, double Height);

/// <summary>One laid page.</summary>
public sealed class PageFrame
{
    public required int PageNumber { get; init; }
    public required LayoutRect Bounds { get; init; }
    public IReadOnlyList<BlockFrame> Body { get; init; } = [];
    public IReadOnlyList<FloatingTableFrame> FloatingTables { get; init; } = [];
    public HeaderFooterFrame? Header { get; init; }
    public HeaderFooterFrame? Footer { get; init; }
}

/// <summary>A block laid on a page: a paragraph or a table.</summary>
public abstract class BlockFrame
{
    public required LayoutRect Bounds { get; init; }
}

public sealed class ParagraphFrame : BlockFrame
{
    /// <summary>The document paragraph (or paragraphs) this frame lays.</summary>
    public required LaidParagraphSource Paragraph { get; init; }

    /// <summary>Whether this frame holds the paragraph's first and its last line (both, where it is not split).</summary>
    public bool IsFirstFragment { get; init; } = true;
    public bool IsFinalFragment { get; init; } = true;

    public IReadOnlyList<LineFrame> ParagraphLines { get; init; } = [];
}

/// <summary>Which document paragraphs a paragraph frame lays.</summary>
public sealed class LaidParagraphSource
{
    /// <summary>The paragraph's w14:paraId, or null where it has none.</summary>
    public string? ParaId { get; init; }

    /// <summary>The ids of further paragraphs laid into the same frame.</summary>
    public IReadOnlyList<string> MergedParaIds { get; init; } = [];
}

public sealed class TableFrame : BlockFrame
{
    public IReadOnlyList<TableRowFrame> Rows { get; init; } = [];
}

public sealed class TableRowFrame
{
    public IReadOnlyList<TableCellFrame> Cells { get; init; } = [];
}

public sealed class TableCellFrame
{
    public IReadOnlyList<BlockFrame> Blocks { get; init; } = [];
}

public sealed class FloatingTableFrame
{
    public required TableFrame Table { get; init; }
}

public sealed class HeaderFooterFrame
{
    public IReadOnlyList<BlockFrame> Content { get; init; } = [];
}

public sealed class LineFrame
{
    public required LayoutRect Bounds { get; init; }
    public IReadOnlyList<RunFrame> Runs { get; init; } = [];
}

public sealed class RunFrame
{
    public required string Text { get; init; }
    public required LayoutRect Bounds { get; init; }
}
