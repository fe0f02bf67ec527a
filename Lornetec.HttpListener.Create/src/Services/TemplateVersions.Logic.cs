using Lornetec.HttpListener.Create.Configuration;

namespace Lornetec.HttpListener.Create.Services;

/// <param name="Version">The version the change takes a document to.</param>
/// <param name="At">When that version was published.</param>
/// <param name="Notes">What changed, as authored; <see langword="null"/> when its document did not say.</param>
public sealed record VersionChange(int Version, DateTimeOffset At, string? Notes)
{
    /// <summary>
    /// The changes that were made to a template after a document's version, one
    /// per version that said what changed: what a chooser is shown when their
    /// document is not the newest.
    /// </summary>
    public static IReadOnlyList<VersionChange> After(ITemplateLibrary library, string id, int from)
        => [.. library.Versions(id)
            .Where((version) => version > from)
            .Select((version) =>
            {
                // A version the library lists but cannot find, or one with no notes or only
                // whitespace notes, gives no change. OfType then drops those nulls, so the list
                // can be empty.
                var published = library.Find(id, version)?.Published;
                var notes = published?.Notes;
                return string.IsNullOrWhiteSpace(notes)
                    ? null : new VersionChange(version, published!.At, notes.Trim());
            })
            .OfType<VersionChange>()];
}
