namespace Lornetec.HttpListener.Create.Sources;

/// <summary>
/// The ids a matter goes by: one derived from its number, or one keyed by its source and
/// its id in that source's own system.
/// </summary>
public static class MatterIds
{
    /// <summary>
    /// no normalisation: "A-12" gives "m-A-12" and "a-12" gives a different id.
    /// </summary>
    public static string Derived(string number) => "m-" + number;

    /// <summary>
    /// e.g. source "s1" and key "77" give "s1:77".
    /// </summary>
    public static string Keyed(string source, string systemKey) => source + ":" + systemKey;

    /// the number-derived id a keyed matter no longer goes by; none for an unkeyed one.
    public static IReadOnlyList<string> FormerOf(string? key, string number) =>
        key is not null ? [Derived(number)] : [];

    /// every id that names the same matter.
    public static IEnumerable<string> SameMatterBy(MatterRecord matter) =>
        matter.Key is not null ? [matter.Id, Derived(matter.Number)] : [matter.Id];
}
