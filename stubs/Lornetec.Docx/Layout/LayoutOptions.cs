// Stand-in for the maker's Word layout engine (Lornetec.Docx.Layout): the options DraftLayout and the thumbnail
// renderer pass to LayoutPipeline.Layout.
namespace Lornetec.Docx.Layout;

/// <summary>How a layout runs.</summary>
public sealed record LayoutOptions
{
    /// <summary>Which fields are brought up to date before the layout. The stand-in updates none.</summary>
    public FieldUpdateMode FieldUpdates { get; init; }

    /// <summary>Whether <see cref="LayoutResult.SourceMap"/> ties each laid run back to its paragraph's text.</summary>
    public bool RecordSources { get; init; }
}
