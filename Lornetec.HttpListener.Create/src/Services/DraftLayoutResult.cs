namespace Lornetec.HttpListener.Create.Services;

/// <summary>
/// A rendered draft as the service hands it to the Create page: the pages, the stylesheet that
/// holds the pages up, and where every text change landed.
/// </summary>
public sealed record DraftLayoutResult(
    IReadOnlyList<LaidPage> Pages,
    string Css,
    IReadOnlyList<LaidMark> Marks,
    string Source = "",
    IReadOnlyList<LaidParagraph>? Paragraphs = null)
{
    /// <summary>How many pages the whole of it laid to.</summary>
    public int Total { get; init; }

    /// <summary>
    /// Empty rather than null when unset, matching Source.
    /// </summary>
    public string LayoutId { get; init; } = "";

    /// <summary>
    /// False unless set at construction.
    /// </summary>
    public bool TrackedChanges { get; init; }
}
