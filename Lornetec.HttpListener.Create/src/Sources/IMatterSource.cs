namespace Lornetec.HttpListener.Create.Sources;

/// <summary>
/// A source of matters Create asks when the lawyer names or opens one.
/// </summary>
public interface IMatterSource
{
    /// the source's name; null where it has none.
    string? Label { get; }

    IReadOnlyList<MatterRecord> Search(string query);

    /// the matter by its id: null when the source has it no longer.
    MatterRecord? Find(string id);

    /// the source's matches for a query, in the order RecordSearch.Best gives them for what
    /// was used recently.
    public IReadOnlyList<MatterRecord> Ranked(string query, IReadOnlySet<string> recent)
    {
        // RecordSearch.Best's results are copied into a new list; a source can override this
        // default.
        var pocket = new List<MatterRecord>();
        pocket.AddRange(RecordSearch.Best(Search(query), query, recent));
        return pocket;
    }
}
