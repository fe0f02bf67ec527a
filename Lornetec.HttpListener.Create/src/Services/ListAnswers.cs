using System.Text.Json;
using System.Text.RegularExpressions;
using Lornetec.HttpListener.Create.Configuration;

namespace Lornetec.HttpListener.Create.Services;

/// <summary>
/// Answers of list and clauses questions as they are kept: a list's answer is a JSON array of items, each
/// <c>{"key": "…", "values": {"fieldId": "…"}}</c>; a clauses answer is a JSON array of the chosen codes.
/// </summary>
public static partial class ListAnswers
{
    /// <summary>A question of the template by id, a list's own questions included.</summary>
    public static TemplateField? AnyField(Template template, string id) =>
        template.Field(id) ?? ListOf(template, id)?.Fields.FirstOrDefault(member => member.Id == id);

    /// <summary>The list question that asks <paramref name="memberId"/> for each of its items; null when none does.</summary>
    public static TemplateField? ListOf(Template template, string memberId) =>
        template.Fields.FirstOrDefault(field => field.Type == "list" && field.Fields.Any(member => member.Id == memberId));

    /// <summary>The items of a list answer; none when the answer is empty or not a list.</summary>
    public static IReadOnlyList<ListAnswerItem> Items(string? answer)
    {
        var items = new List<ListAnswerItem>();
        if (string.IsNullOrWhiteSpace(answer))
        {
            return items;
        }
        try
        {
            using var document = JsonDocument.Parse(answer);
            if (document.RootElement.ValueKind != JsonValueKind.Array)
            {
                return items;
            }
            foreach (var item in document.RootElement.EnumerateArray())
            {
                // An item without an object "values" is skipped; a value that is not a string is kept as its raw JSON.
                if (item.ValueKind == JsonValueKind.Object && item.TryGetProperty("values", out var values) && values.ValueKind == JsonValueKind.Object)
                {
                    var key = item.TryGetProperty("key", out var named) && named.ValueKind == JsonValueKind.String ? named.GetString()! : "item" + (items.Count + 1);
                    items.Add(new ListAnswerItem(key, values.EnumerateObject().ToDictionary(value => value.Name, value => value.Value.ToString(), StringComparer.Ordinal)));
                }
            }
        }
        catch (JsonException)
        {
        }
        return items;
    }

    /// <summary>A list answer holding these items, in order.</summary>
    public static string ToAnswer(IEnumerable<ListAnswerItem> items) =>
        JsonSerializer.Serialize(items.Select(item => new Dictionary<string, object?>
        {
            ["key"] = item.Key,
            ["values"] = item.Values,
            ["from"] = item.From,
        }.Where(entry => entry.Value is not null).ToDictionary()));

    /// <summary>The codes a clauses answer chooses, in the order chosen; none when it chooses none or is not a clauses answer.</summary>
    public static IReadOnlyList<string> Chosen(string? answer)
    {
        if (string.IsNullOrWhiteSpace(answer))
        {
            return [];
        }
        try
        {
            return JsonSerializer.Deserialize<List<string?>>(answer)?.OfType<string>().ToList() ?? [];
        }
        catch (JsonException)
        {
            return [];
        }
    }

    /// <summary>How many items a list answer has, or codes a clauses answer chooses; for any other question, one when answered.</summary>
    public static int Count(TemplateField field, string? answer) => field.Type switch
    {
        "list" => Items(answer).Count,
        "clauses" => Chosen(answer).Count,
        _ => string.IsNullOrWhiteSpace(answer) ? 0 : 1,
    };

    /// <summary>Whether text can be a list item's key.</summary>
    public static bool IsKey(string? text) => text is not null && KeyPattern().IsMatch(text);

    /// <summary>The words between the only two values of a list, given those before its last: ", and " reads " and " between two.</summary>
    public static string BetweenTwo(string last) =>
        last.StartsWith(", ", StringComparison.Ordinal) && last.Trim().Length > 1 ? last[1..] : last;

    /// <summary>
    /// A list answer as running text: each item's answers in the list's question order, then the items joined by
    /// <paramref name="separator"/> (", " when null) and the last by <paramref name="lastSeparator"/> (" and " when null).
    /// Null when the answer has no items with anything in them.
    /// </summary>
    public static string? Inline(TemplateField list, string? answer, string? separator, string? lastSeparator)
    {
        var texts = Items(answer)
            .Select(item => string.Join(" ", list.Fields.Select(member => item.Value(member.Id).Trim()).Where(value => value.Length > 0)))
            .Where(text => text.Length > 0)
            .ToList();
        var between = separator ?? ", ";
        var last = lastSeparator ?? " and ";
        return texts.Count switch
        {
            0 => null,
            1 => texts[0],
            2 => texts[0] + BetweenTwo(last) + texts[1],
            _ => string.Join(between, texts[..^1]) + last + texts[^1],
        };
    }

    [GeneratedRegex("^[A-Za-z0-9_-]{1,40}$")]
    private static partial Regex KeyPattern();
}
