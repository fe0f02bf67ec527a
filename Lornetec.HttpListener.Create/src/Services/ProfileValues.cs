namespace Lornetec.HttpListener.Create.Services;

/// <summary>
/// A document's DMS profile worked out from the firm's profile map and the lawyer's answers. A map value starting
/// with <c>=</c> is a constant the firm sets (<c>"=LEASE"</c>); any other is a path the DMS target resolves
/// (<c>workspace.custom1</c>, <c>imanage.user</c>).
/// </summary>
public static class ProfileValues
{
    /// <summary>Whether a map value is a constant the firm sets rather than a path to read.</summary>
    public static bool IsFirmConstant(string? source) => source is not null && source.StartsWith('=');

    /// <summary>
    /// The profile fields and their values: the firm's constants, which nothing overrides; then the lawyer's answers;
    /// then, for mapped fields still empty, what <paramref name="resolve"/> reads for their path. Empty values are left out.
    /// </summary>
    public static IReadOnlyDictionary<string, string> Of(
        IReadOnlyDictionary<string, string> map,
        IReadOnlyDictionary<string, string>? answers,
        Func<string, string?>? resolve)
    {
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (field, source) in map.Where(pair => IsFirmConstant(pair.Value)))
        {
            values[field] = source[1..];
        }
        foreach (var (field, answer) in answers ?? new Dictionary<string, string>())
        {
            if (!values.ContainsKey(field) && !string.IsNullOrWhiteSpace(answer))
            {
                values[field] = answer;
            }
        }
        foreach (var (field, path) in map.Where(pair => !IsFirmConstant(pair.Value)))
        {
            if (!values.ContainsKey(field) && resolve?.Invoke(path) is { Length: > 0 } read)
            {
                values[field] = read;
            }
        }
        return values;
    }
}
