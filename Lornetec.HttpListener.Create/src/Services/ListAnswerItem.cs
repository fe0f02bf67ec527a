namespace Lornetec.HttpListener.Create.Services;

/// <summary>One item of a list answer: its key, which stays with it when items are added or removed, its answers by the
/// list's field ids, and the party it was filled from, when a source filled it.</summary>
public sealed record ListAnswerItem(string Key, IReadOnlyDictionary<string, string> Values, ItemFrom? From = null)
{
    /// <summary>The item's answer to one of the list's fields; empty when it has none.</summary>
    public string Value(string fieldId) => Values.GetValueOrDefault(fieldId) ?? string.Empty;
}

/// <summary>Where a prefilled item came from: the source, the party's id there, and that party's own id and number.</summary>
public sealed record ItemFrom(string SourceId, string PartyId, string? Id, string? Number);
