namespace Lornetec.HttpListener.Create.Services;

// One laid item's region: where it sits, its run and its kind.
public sealed record PlacedRegion(
    string Path,
    string RegionId,
    string Item,
    string? Parent,
    string Run,
    string Kind,
    string? ClauseId = null,
    int? ClauseVersion = null
)
{
    /// <summary>
    /// These are the values Kind takes.
    /// </summary>
    public const string Block = "block";
    // A whole `w:tr` row rather than a `w:p` block.
    public const string Row = "row";
    public const string ClauseKind = "clause";
}

// Where a named anchor landed; Bookmark is its native region id.
public sealed record AnchorPlacement(string Bookmark, string Side)
{
    /// <summary>
    /// These are the values Side takes, placing the anchor relative to its Bookmark.
    /// </summary>
    public const string Before = "before";
    public const string After = "after";
    public const string In = "in";
}
