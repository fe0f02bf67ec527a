using System.Collections;
using System.Runtime.CompilerServices;


namespace Lornetec.HttpListener.Create.Sources;

/// <summary>
/// Searching matters and contacts, where how much a match counts depends on
/// which of a record's properties it was found in.
///
/// <para>
/// A number is stronger evidence than words, so a description that only quotes
/// somebody's number cannot outrank the matter that has it — while a search that
/// matches only descriptions still finds them.
/// </para>
/// </summary>
public static class RecordSearch
{
    /// <summary>
    /// Fields are cached by record instance and dropped with it. Changes to a record after its
    /// first search are not seen.
    /// </summary>
    private static readonly ConditionalWeakTable<MatterRecord, SearchFields> MatterFields = new();
    private static readonly ConditionalWeakTable<ContactRecord, SearchFields> ContactFields = new();
    /// <summary>
    /// One index for each list instance: a new list gets a new index, but a list changed in place
    /// keeps the old one.
    /// </summary>
    private static readonly ConditionalWeakTable<IReadOnlyList<MatterRecord>, SearchIndex<MatterRecord>> Indexes = new();
    private static readonly ConditionalWeakTable<IReadOnlyList<MatterRecord>, SearchIndex<ContactRecord>> ContactIndexes = new();

    /// <summary>
    /// What a recent matter adds to its score in a search.
    /// </summary>
    public const int Recent = 12;

    public static SearchFields Fields(MatterRecord matter)
    {
        // Number 3 outweighs description and client, which outweigh reference, practice area and
        // parties.
        return MatterFields.GetValue(matter, record => new SearchFields(
            new SearchField(SearchText.Of(record.Number), 3, SearchFieldKind.Number),
            new SearchField(SearchText.Of(record.Description), 2),
            new SearchField(SearchText.Of(record.ClientName), 2, SearchFieldKind.Name),
            new SearchField(SearchText.Of(record.ClientNumber), 2, SearchFieldKind.Number),
            new SearchField(SearchText.Of(record.Proceeding?.Number), 2, SearchFieldKind.Number),
            new SearchField(SearchText.Of(record.Reference), 1, SearchFieldKind.Number),
            new SearchField(SearchText.Of(record.PracticeArea)),
            new SearchField(SearchText.Of(string.Join(" / ",
                (record.Proceeding?.Plaintiffs ?? []).Concat(record.Proceeding?.Defendants ?? []))), 1, SearchFieldKind.Name)));
    }

    public static SearchFields Fields(ContactRecord contact)
    {
        return ContactFields.GetValue(contact, record => new SearchFields(
            new SearchField(SearchText.Of(record.Name), 3, SearchFieldKind.Name),
            new SearchField(SearchText.Of(record.Organisation), 2, SearchFieldKind.Name),
            new SearchField(SearchText.Of(record.Email))));
    }

    /// <summary>
    /// Every contact of the records: the page chooses a person to open by name as
    /// well as a matter.
    /// </summary>
    public static SearchIndex<ContactRecord> Contacts(IReadOnlyList<MatterRecord> all)
    {
        return ContactIndexes.GetValue(all, records =>
        {
            var contacts = new List<ContactRecord>();
            // A contact appears once for each matter that lists it, in matter order.
            contacts.AddRange(records.SelectMany(matter => matter.Contacts));

            return new SearchIndex<ContactRecord>([.. contacts], Fields);
        });
    }

    /// <summary>
    /// The index over these records, built once for each list of them.
    /// </summary>
    public static SearchIndex<MatterRecord> Index(IReadOnlyList<MatterRecord> all)
    {
        return Indexes.GetValue(all, records => new SearchIndex<MatterRecord>(records, Fields));
    }

    /// <summary>
    /// The records that match, order not significant.
    /// </summary>
    public static IReadOnlyList<MatterRecord> Matching(IReadOnlyList<MatterRecord> all, string query)
    {
        SearchQuery words = SearchQuery.Parse(query);

        // An empty query returns the list passed in.
        return words.IsEmpty
            ? all
            : [.. Index(all).Matches(words).Select(found => found.Record)];
    }

    /// <summary>
    /// The records that match, best first, with a recent matter lifted above the
    /// others. Records that score the same keep the order they were given in.
    /// </summary>
    public static IReadOnlyList<MatterRecord> Ranked(
        IReadOnlyList<MatterRecord> all,
        string query,
        IReadOnlySet<string> recent)
    {
        // A recent matter with an inside hit in its description (3 × 2 + 12 = 18) outranks an
        // exact description hit (8 × 2 = 16). The lift never reaches a number hit.
        return Index(all).Rank(SearchQuery.Parse(query), matter => Lift(matter, recent));
    }

    /// <summary>
    /// The records a search finds, best first, and behind them every one it did not:
    /// the find page lists all of them with these at the top, so what was typed finds
    /// the people it names without taking the rest away.
    /// </summary>
    public static IEnumerable<MatterRecord> Best(
        IReadOnlyList<MatterRecord> found,
        string query,
        IReadOnlySet<string> recent)
    {
        SearchQuery words = SearchQuery.Parse(query);

        // Ranked without the index, because this list may differ on each call.
        var matched = words.Rank(found, Fields, matter => Lift(matter, recent)).ToList();

        // Also covers an empty query, which returns the records unchanged.
        if (matched.Count == found.Count)
        {
            return matched;
        }

        var kept = new HashSet<MatterRecord>(matched);

        // Unmatched records follow in the order given.
        return matched.Concat(found.Where(matter => !kept.Contains(matter)));
    }

    private static int Lift(MatterRecord matter, IReadOnlySet<string> recent)
    {
        // A matter with no Id is never lifted.
        return matter.Id is not null && recent.Contains(matter.Id) ? Recent : 0;
    }
}
