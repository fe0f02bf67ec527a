using Lornetec.HttpListener.Create.Configuration;

namespace Lornetec.HttpListener.Create.Sources;

/// <summary>One side's matters seen through every matter source at once - in source order, the first
/// listing under any of a matter's ids standing for the matter.</summary>
public sealed class MergedMatterSource(string label, Func<IReadOnlyList<IMatterSource>> sources,
    Func<string>? sameMatterBy = null) : IMatterSource
{
    /// <summary>Over the sources themselves, for tests.</summary>
    public MergedMatterSource(string label, IReadOnlyList<IMatterSource> sources)
        : this(label, () => sources)
    {
    }

    public string Label { get; } = label;

    /// <summary>Each source's matches in turn, a matter skipped when any of its ids (or, unless same-matter
    /// matching is "none", any id it's the same matter with) was already listed.</summary>
    public IReadOnlyList<MatterRecord> Search(string query)
    {
        // Same-matter matching stays on unless the setting returns exactly "none". It is also on
        // when no setting function is given.
        var same = sameMatterBy?.Invoke() != "none";
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var matters = new List<MatterRecord>();
        // Sources are searched in order, so an earlier source's listing wins over a later one's.
        foreach (var matter in sources().SelectMany(source => source.Search(query)))
        {
            var ids = same ? MatterIds.SameMatterBy(matter).ToList() : [matter.Id];
            // Ids are compared ordinally, so ids that differ only in case count as different. For
            // example, a matter kept with ids a and b drops any later listing whose ids include b.
            if (ids.Any(seen.Contains))
                continue;
            // Every id of a kept matter is recorded, not just the one that would have matched.
            seen.UnionWith(ids);
            matters.Add(matter);
        }

        return matters;
    }

    /// <summary>The id's matter from any of those sources, or null.</summary>
    public MatterRecord? Find(string id) => sources().Select(source => source.Find(id)).FirstOrDefault(matter => matter != null);
}
