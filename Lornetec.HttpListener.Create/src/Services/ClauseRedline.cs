using Lornetec.CDiff;
using Lornetec.Utilities.NetCore;

namespace Lornetec.HttpListener.Create.Services;

/// <summary>
/// Finds the differences between two pieces of text. Give it the original
/// text and the changed text, and it says which stretches were kept, which were
/// removed and which were added.
/// </summary>
public static class ClauseRedline
{
    /// <summary>Loads Lornetec's native difference library once per process.</summary>
    private static readonly Lazy<bool> NativeLoaded = new(() =>
    {
        new NativeLibraryLoader().Initialize(typeof(SuffixAutomaton).Assembly);
        return true;
    });

    /// <summary>
    /// Works out the ordered list of kept, removed and added text turning
    /// <paramref name="standard"/> into <paramref name="other"/>.
    /// </summary>
    /// <exception cref="ComparisonUnavailableException">
    /// This computer's copy of Lornetec's comparison library could not be loaded.
    /// </exception>
    public static ClauseComparison Compare(string standard, string other)
    {
        // Identical texts need no native call. Two empty texts give no segments at all.
        if (standard == other)
        {
            return new ClauseComparison(0, standard.Length == 0
                ? []
                : [new RedlineSegment("same", standard)]);
        }
        // When one side is empty, the native library is skipped. The result counts as one change,
        // and only the non-empty side is reported.
        if (standard.Length == 0 || other.Length == 0)
        {
            return new ClauseComparison(1, [.. Changed(standard, other)]);
        }

        EditScript script;
        try
        {
            // Forcing the lazy load inside the try turns a load failure into
            // ComparisonUnavailableException. Lazy caches that failure, so later calls fail the
            // same way without retrying.
            _ = NativeLoaded.Value;
            script = SuffixAutomaton.BasicDiffExtended(standard, other);
        }
        catch (Exception ex) when (
            ex is DllNotFoundException or BadImageFormatException or EntryPointNotFoundException)
        {
            throw new ComparisonUnavailableException(ex);
        }

        var segments = new List<RedlineSegment>();
        int changes = 0;
        foreach (var cell in script)
        {
            if (cell.Value is Equal unchanged)
            {
                Add(segments, "same", unchanged.Eq.ToString());
            }
            else if (cell.Value is DelIns changed)
            {
                // This counts change cells, not segments, so one replacement adds one change even
                // though it yields both a deleted and an inserted stretch.
                changes++;
                foreach (var part in Changed(changed.Del.ToString(), changed.Ins.ToString()))
                {
                    Add(segments, part.Kind, part.Text);
                }
            }
        }
        return new ClauseComparison(changes, segments);
    }

    /// <summary>
    /// Yields the deleted text and then the inserted text, leaving out either
    /// one when it is empty.
    /// </summary>
    private static IEnumerable<RedlineSegment> Changed(string deleted, string inserted)
    {
        if (deleted.Length > 0)
        {
            yield return new RedlineSegment("deleted", deleted);
        }
        if (inserted.Length > 0)
        {
            yield return new RedlineSegment("inserted", inserted);
        }
    }

    /// <summary>
    /// Records one stretch of text, merging it with the one just before it when both
    /// are of the same kind.
    /// </summary>
    private static void Add(List<RedlineSegment> segments, string kind, string text)
    {
        // Empty text is dropped so no segment is ever empty.
        if (text.Length == 0)
        {
            return;
        }
        // Merging keeps neighbouring stretches of the same kind as one: a "same" of "ab" followed
        // by "c" becomes "abc".
        if (segments.Count > 0 && segments[^1].Kind == kind)
        {
            segments[^1] = segments[^1] with { Text = segments[^1].Text + text };
            return;
        }
        segments.Add(new RedlineSegment(kind, text));
    }
}
