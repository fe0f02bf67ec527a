namespace Lornetec.HttpListener.Create.Services;

/// <summary>
/// Per-document doc-ID customization: format, placement, style and the handling of old stamps.
/// </summary>
public sealed record DocIdRules(
    string Format,
    DocIdPlacement Placement,
    string Style,
    OldStampHandling OldStamps = OldStampHandling.Leave,
    IReadOnlyList<string> OldStampFields = null)
{
    /// <summary>
    /// Replaces a null constructor argument with an empty list, so readers can enumerate without
    /// null checks.
    /// </summary>
    public IReadOnlyList<string> OldStampFields { get; init; } = OldStampFields ?? System.Array.Empty<string>();
}
