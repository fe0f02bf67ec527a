namespace Lornetec.HttpListener.Create.Sources;

/// <summary>
/// Held (MatterStore) and newly listed matters as one list: each listed matter is matched to
/// a held one, first by its Key, then by its Number, and folded into it.
/// </summary>
/// <remarks>
/// A listed matter without a Key keeps the held matter's Id; the identities it does not keep
/// go under FormerIds. Listed fields win wherever they have something; held fields fill the
/// rest.
/// </remarks>
public static class MatterMerge
{
    /// <summary>
    /// one record per listed matter, in listed order; held matters that no listed matter matches
    /// are left out of the result.
    /// </summary>
    public static IReadOnlyList<MatterRecord> Merge(
        IEnumerable<MatterRecord> held, IEnumerable<MatterRecord> listed)
    {
        // each input is enumerated only once.
        var heldList = held as IReadOnlyList<MatterRecord> ?? [..held];
        var listedList = listed as IReadOnlyList<MatterRecord> ?? [..listed];

        // one held matter per key, and per number among those whose key no listed matter claims
        var byKey = heldList.Where(matter => matter.Key is not null)
                         .GroupBy(matter => matter.Key!, StringComparer.Ordinal)
                         .ToDictionary(group => group.Key, group => group.First(), StringComparer.Ordinal);

        // held matters whose key a listed matter claims are kept out of byNumber, so another
        // listed matter with the same number cannot fold into them too.
        var claimed = listedList.Where(matter => matter.Key is not null && byKey.ContainsKey(matter.Key))
                             .Select(matter => matter.Key!)
                             .ToHashSet(StringComparer.Ordinal);
        // numbers match ignoring case ("a-12" finds held "A-12"); the first held matter per number
        // wins.
        var byNumber = heldList.Where(matter => matter.Key is null || !claimed.Contains(matter.Key))
                            .GroupBy(matter => matter.Number, StringComparer.OrdinalIgnoreCase)
                            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);

        var merged = new List<MatterRecord>();
        // a listed key with no held match falls back to the number; more than one listed matter
        // can fold into the same held one.
        merged.AddRange(listedList.Select(matter =>
            (matter.Key is { } key && byKey.TryGetValue(key, out var was)
                ? was
                : byNumber.GetValueOrDefault(matter.Number)) is { } found
                ? Fold(found, matter)
                : matter));
        return merged;
    }

    /// matter (the row, winning wherever it has something) folded into the held one it
    /// matched.
    private static MatterRecord Fold(MatterRecord was, MatterRecord matter)
    {
        // e.g. held "s1:77" (FormerIds ["m-A1"]) and unkeyed listed "m-A1" give Id "s1:77", Key
        // "s1:77", FormerIds ["m-A1"].
        var id = matter.Key is null ? was.Id : matter.Id;

        return new MatterRecord
        {
            Id = id,
            Key = matter.Key ?? was.Key,
            // the matter's every other identity, once each
            FormerIds = matter.FormerIds.Append(was.Id).Concat(was.FormerIds)
                              .Where(former => former is not null && former != id)
                              .Distinct(StringComparer.Ordinal)
                              .ToList(),
            Number = matter.Number,
            NamedByWorkspace = matter.NamedByWorkspace,
            Description = Either(matter.Description, was.Description),
            ClientName = Either(matter.ClientName, was.ClientName),
            ClientNumber = Either(matter.ClientNumber, was.ClientNumber),
            PracticeArea = Either(matter.PracticeArea, was.PracticeArea),
            Reference = Either(matter.Reference, was.Reference),
            Custom = Custom(was.Custom, matter.Custom),
            SourceId = matter.SourceId,
            Folder = matter.Folder ?? was.Folder,
            Connection = matter.Connection,
            // the held matter's contacts and proceeding
            Contacts = was.Contacts,
            Proceeding = was.Proceeding,
            // the listed parties when there are any, else the held ones
            Parties = matter.Parties.Count > 0 ? matter.Parties : was.Parties,
        };
    }

    /// property by property, as for the matter: the listed row wins wherever it has a value.
    private static IReadOnlyDictionary<string, string> Custom(
        IReadOnlyDictionary<string, string> held, IReadOnlyDictionary<string, string> listed)
    {
        // with nothing held, the listed dictionary is returned as it is.
        if (held.Count == 0)
            return listed;

        var values = new Dictionary<string, string>(held, StringComparer.Ordinal);
        foreach (var (name, value) in listed)
            values[name] = held.TryGetValue(name, out var was) ? Either(value, was) : value;

        return values;
    }

    /// <summary>
    /// a whitespace-only listed value counts as nothing and yields to the held one.
    /// </summary>
    private static string Either(string listed, string held) =>
        string.IsNullOrWhiteSpace(listed) ? held : listed;
}
