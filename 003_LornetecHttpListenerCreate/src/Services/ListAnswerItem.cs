namespace Lornetec.HttpListener.Create.Services;

/// <summary>One item of a list answer: its key, which stays with it when items are added or removed, and its answers by the list's field ids.</summary>
public sealed record ListAnswerItem(string Key, IReadOnlyDictionary<string, string> Values)
{
    /// <summary>The item's answer to one of the list's fields; empty when it has none.</summary>
    public string Value(string fieldId) => Values.GetValueOrDefault(fieldId) ?? string.Empty;
}
