namespace Lornetec.HttpListener.Create.Services;

/// <summary>
/// Caller-provided doc-ID parts, with optional client and matter numbers.
/// </summary>
public sealed record OpenDocId(
    DocIdParts Parts,
    string ClientNumber = null,
    string MatterNumber = null)
{
    /// <summary>
    /// Document management system the ID belongs to. Defaults to <c>"none"</c>.
    /// </summary>
    public string System { get; init; } = "none";
}
