namespace Lornetec.HttpListener.Create.Services;

/// <summary>
/// The regions in one document, by their logical paths: the marker each holds,
/// and the optional runs that take the place of an anchor.
/// </summary>
/// <param name="Paths">The logical paths the document's regions have.</param>
/// <param name="AnchoredRuns">
/// The optional runs whose anchors are still in the document, each by its run's
/// logical path.
/// </param>
public sealed record DocumentRegions(IReadOnlyCollection<string> Paths, IReadOnlyCollection<string> AnchoredRuns)
{
    /// <summary>Those of any document: nothing.</summary>
    public static DocumentRegions None { get; } = new([], []);
}
