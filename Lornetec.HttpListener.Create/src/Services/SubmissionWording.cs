using Lornetec.HttpListener.Create.Transport;
using Lornetec.WebFrame.Abstractions;

namespace Lornetec.HttpListener.Create.Services;

/// <summary>
/// The guided replacements a submission wrote into the document, with the number the redlines
/// actually changed.
/// </summary>
///
/// <param name="Changes">The number of content controls the word deletions and insertions reshaped.</param>
/// <param name="Summary">
/// What the deterministic change engine reported for the run: the manifest of word changes split
/// into deletions and insertions per category, one line per category, that the redlines realize
/// through the bookmarks.
/// </param>
/// <param name="Segments">The document's body segments with their word deletions and insertions.</param>
[BridgeContract(typeof(ISubmissionWording))]
public sealed record SubmissionWording
{
    /// <summary>
    /// Counts reshaped content controls, not single deletions or insertions, so it need not equal
    /// the number of entries in Segments.
    /// </summary>
    public required int Changes { get; init; }

    /// <summary>
    /// Required, so it must be set even for a run that reports nothing.
    /// </summary>
    public required string Summary { get; init; }

    /// <summary>
    /// Required, so pass an empty list rather than null when no segment changed.
    /// </summary>
    public required IReadOnlyList<RedlineSegment> Segments { get; init; }
}
