using System.Text.Json;

namespace Lornetec.HttpListener.Create.Sources;

/// <summary>A record from a source: a record id plus the source's field values by name.</summary>
public sealed record SourceRow(string Key, IReadOnlyDictionary<string, object?> Fields);

/// <summary>Rendering source values as text.</summary>
public static class SourceValue
{
    /// <summary>Between a list's joined parts.</summary>
    public const string Separator = "; ";

    /// <summary>The parts worth reading out of a structured value, in this order, matched case-blind.</summary>
    private static readonly string[] Shown = ["Url", "LookupValue", "Label", "DisplayName", "Title", "Name", "Email"];

    /// <summary>The value as text: a string trimmed, Yes or No for a flag, a date as an ISO date (or date
    /// and time), a map by its first readable part, a list joined "; ", nothing for none.</summary>
    public static string Text(object? value) => value switch
    {
        null => "",
        string text => text.Trim(),
        bool flag => flag ? "Yes" : "No",
        DateTimeOffset at => Date(at),
        DateTime at => Date(new DateTimeOffset(at.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(at, DateTimeKind.Utc) : at)),
        JsonElement element => Text(Plain(element)),
        IReadOnlyDictionary<string, object?> map => Structured(map),
        IDictionary<string, object?> map => Structured(new Dictionary<string, object?>(map, StringComparer.OrdinalIgnoreCase)),
        System.Collections.IEnumerable list => Joined(list.Cast<object?>().Select(Text)),
        IFormattable formattable => formattable.ToString(null, System.Globalization.CultureInfo.InvariantCulture).Trim(),
        _ => value.ToString()?.Trim() ?? "",
    };

    /// <summary>The named part of a structured value as text, or "" when the name isn't there; a list
    /// joins each item's part.</summary>
    public static string Part(object? value, string name) => value switch
    {
        JsonElement element => Part(Plain(element), name),
        IReadOnlyDictionary<string, object?> map => Find(map, name) is { } found ? Text(found.Value) : "",
        IDictionary<string, object?> map => Part(new Dictionary<string, object?>(map, StringComparer.OrdinalIgnoreCase), name),
        string => "",
        System.Collections.IEnumerable list => Joined(list.Cast<object?>().Select(item => Part(item, name))),
        _ => "",
    };

    /// <summary>The JSON that was read, as the objects it stands for - objects as dictionaries, arrays as
    /// lists, scalars as themselves - so Part/Text address one shape whether a value came off a parsed
    /// column or off a map.</summary>
    public static object? Plain(JsonElement element) => element.ValueKind switch
    {
        JsonValueKind.String => element.GetString(),
        JsonValueKind.Number => element.GetRawText(),
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        JsonValueKind.Object => element.EnumerateObject()
            .GroupBy(property => property.Name, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => Plain(group.First().Value), StringComparer.OrdinalIgnoreCase),
        JsonValueKind.Array => element.EnumerateArray().Select(Plain).ToList(),
        _ => null,
    };

    /// <summary>An instant as text: the ISO date alone when it falls exactly on midnight UTC, date and time
    /// in UTC to the second otherwise.</summary>
    private static string Date(DateTimeOffset at)
    {
        // Midnight is judged in UTC. An instant at midnight +02:00 is 22:00 UTC the day before, so
        // it prints as date and time, not date alone.
        var universal = at.ToUniversalTime();
        return universal.TimeOfDay == TimeSpan.Zero
            ? universal.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)
            : universal.ToString("yyyy-MM-ddTHH:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>A structured value's whole text: the first of the parts worth reading, in their order, that
    /// gives any text.</summary>
    private static string Structured(IReadOnlyDictionary<string, object?> structured)
    {
        foreach (var name in Shown)
        {
            // A part that is present but gives empty text, such as a blank Url, falls through to
            // the next name in Shown.
            if (Find(structured, name) is { } found && Text(found.Value) is { Length: > 0 } taken)
                return taken;
        }

        // A map with none of the shown parts renders as empty text, not as its type name.
        return "";
    }

    /// <summary>A structured value's part of that name - the exact name first, then case-blind - or null.</summary>
    private static (string Name, object? Value)? Find(IReadOnlyDictionary<string, object?> structured, string name)
    {
        // On a case-blind dictionary this lookup already matches any casing. The loop below serves
        // case-sensitive maps.
        if (structured.TryGetValue(name, out var exact))
            return (name, exact);
        foreach (var (key, found) in structured)
        {
            // Among keys that differ only in case, the first one in the map's enumeration order
            // wins.
            if (key.Equals(name, StringComparison.OrdinalIgnoreCase))
                return (key, found);
        }

        return null;
    }

    /// <summary>
    /// Empty texts are dropped before joining, so blank items leave no doubled separators. For
    /// example, "a", "" and "b" join to "a; b".
    /// </summary>
    private static string Joined(IEnumerable<string> texts) => string.Join(Separator, texts.Where(text => text.Length > 0));
}
