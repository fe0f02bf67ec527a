using Lornetec.HttpListener.Create.Configuration;

namespace Lornetec.HttpListener.Create.Services;

/// <summary>
/// The region listing of an assembled document: each region with its refilled OOXML, except present
/// regions whose clause is not being replaced.
/// </summary>
public static class RefillStructure
{
    public static IReadOnlyList<RegionWire> Regions(
        AssembledDocument assembled,
        IReadOnlyCollection<string> present,
        IReadOnlyCollection<string> replace)
    {
        // Runs holding any region the caller already has; a row in such a run sends its cells
        // only, never its whole table.
        HashSet<string> runsPresent = assembled.Assembly.Regions.Where(region => present.Contains(region.Path)).Select(region => region.Run).ToHashSet(StringComparer.Ordinal);
        // Regions keep the assembly's order, and every region is listed, with null OOXML where it
        // is not refilled.
        return [.. assembled.Assembly.Regions
            .Select(
                region =>
                {
                    // The && binds first: a region is refilled when the caller lacks it, or when
                    // it is a clause listed for replacement.
                    bool refill = !present.Contains(region.Path) || region.ClauseId is not null && replace.Contains(region.ClauseId);
                    bool row = region.Kind == "row";
                    return new RegionWire
                    {
                        Path = region.Path,
                        Region = region.RegionId,
                        Item = region.Item,
                        Parent = region.Parent,
                        Run = region.Run,
                        Kind = region.Kind,
                        Clause = region.ClauseId,
                        ClauseVersion = region.ClauseVersion,
                        // A row sends its cells; its whole table only when none of its run is present.
                        Ooxml = !refill
                            ? null
                            : !row
                                ? RegionOoxml.Block(assembled, region)
                                : (runsPresent.Contains(region.Run) ? null : RegionOoxml.Table(assembled, region)),
                        Cells = refill && row ? RegionOoxml.Cells(assembled, region) : null,
                        Shading = refill && row ? RegionOoxml.Shading(assembled, region) : null,
                    };
                }
            )];
    }

    /// <summary>
    /// Each kept clause whose library version is newer than the one the document placed.
    /// </summary>
    public static IReadOnlyList<ClauseUpdate> Updates(IReadOnlyDictionary<string, int> placed, ITemplateLibrary library) =>
        [.. (placed ?? new Dictionary<string, int>()).Select(pair => UpdateOf(pair.Key, pair.Value, library)).OfType<ClauseUpdate>()];

    /// <summary>One kept clause forwards to the current library version, or null when there is none newer than what was placed.</summary>
    public static ClauseUpdate UpdateOf(string clause, int placed, ITemplateLibrary library)
    {
        Template current = library.Find(clause);
        // No update when the clause is gone from the library, is no longer a clause, or its
        // current version is not above the placed one.
        if (current == null || !current.IsClause || current.Version <= placed)
        {
            return null;
        }
        // A required update is any version after the placed one up to the current one that is marked so;
        // the most recent marking is reported.
        TemplateMustUpdate marked = library.Versions(clause)
            .Where(version => version > placed && version <= current.Version)
            .OrderByDescending(version => version)
            .Select(version => library.Find(clause, version)?.MustUpdate)
            .FirstOrDefault(marked => marked != null);
        // With placed 3, current 6 and marks on versions 4 and 5, MustUpdate is true and the
        // reason comes from version 5; a mark on 3 or 7 would not count.
        return new ClauseUpdate
        {
            Clause = clause,
            Name = current.Name,
            Placed = placed,
            Current = current.Version,
            MustUpdate = marked != null,
            Reason = marked?.Reason,
            Changes = VersionChange.After(library, clause, placed),
            Position = current.Position,
            PositionOf = current.PositionOf,
        };
    }
}

/// <summary>
/// A kept clause whose library version moved on since the document placed it.
/// </summary>
public sealed class ClauseUpdate
{
    public required string Clause { get; init; }

    public required string Name { get; init; }

    /// <summary>The library version the document placed.</summary>
    public required int Placed { get; init; }

    /// <summary>The current library version.</summary>
    public required int Current { get; init; }

    /// <summary>A version after the placed one up to the current one is marked as a required update.</summary>
    public bool MustUpdate { get; init; }

    public string Reason { get; init; }

    /// <summary>The changes released after the placed version.</summary>
    public IReadOnlyList<VersionChange> Changes { get; init; } = Array.Empty<VersionChange>();

    /// <summary>The current clause's position.</summary>
    public string Position { get; init; }

    /// <summary>The current clause's position reference.</summary>
    public string PositionOf { get; init; }
}
