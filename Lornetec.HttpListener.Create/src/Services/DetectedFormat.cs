namespace Lornetec.HttpListener.Create.Services;

/// <summary>
/// Which document management system produced a document. It gives a label,
/// how confident the match is, and the evidence for it.
/// </summary>
public sealed record DetectedFormat(string Id, string Label, double Confidence, IReadOnlyList<string> Evidence)
{
    /// Other formats that the same evidence matched.
    public IReadOnlyList<DetectedFormat> Also { get; init; } = [];
}
