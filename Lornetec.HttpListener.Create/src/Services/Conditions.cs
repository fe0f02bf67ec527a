using Lornetec.HttpListener.Create.Configuration;

namespace Lornetec.HttpListener.Create.Services;

/// <summary>
/// Everything one test's conditions are to consider: the template, the answers given so far,
/// and — for a field inside a list — the entry the test is about.
/// </summary>
public sealed record AnswerScope(
    Template Template,
    IReadOnlyDictionary<string, string> Answers,
    TemplateField? List = null,
    ListAnswerItem? Item = null)
{
    /// <summary>
    /// The answer to <paramref name="fieldId"/>, with a group's field answered from its own
    /// entry; an absent answer is empty.
    /// </summary>
    public string Answer(string fieldId)
    {
        if (Item is not null
            && List is not null
            && List.Fields.Any(field => field.Id == fieldId))
        {
            return Item.Value(fieldId);
        }

        // A stored null reads as empty too, so conditions never see null.
        return Answers.TryGetValue(fieldId, out string? value) ? value ?? string.Empty : string.Empty;
    }

    /// <summary>
    /// The field declaration for <paramref name="fieldId"/>, wherever it appears.
    /// </summary>
    public TemplateField? Field(string fieldId) =>
        List?.Fields.FirstOrDefault(field => field.Id == fieldId)
        ?? ListAnswers.AnyField(Template, fieldId);

    /// <summary>
    /// The same, restricted to inside the list's entries.
    /// </summary>
    public AnswerScope InItem(TemplateField list, ListAnswerItem item) => this with { List = list, Item = item };
}

/// <summary>
/// Decides whether a field's <c>when</c> condition holds.
/// </summary>
/// <remarks>
/// There is no path, filter or expression here, only what the schema itself states, and a
/// group's fields are addressed directly.
/// </remarks>
public static partial class Conditions
{
    /// <summary>
    /// The check is depth &gt; MaxDepth and depth starts at 0, so nine levels are evaluated.
    /// </summary>
    private const int MaxDepth = 8;

    /// <summary>
    /// Whether <paramref name="condition"/> holds for <paramref name="scope"/>.
    /// </summary>
    public static bool Holds(TemplateCondition condition, AnswerScope scope) => Holds(condition, scope, 0);

    private static bool Holds(TemplateCondition condition, AnswerScope scope, int depth)
    {
        if (depth > MaxDepth)
        {
            // A condition that nests more deeply than any real one is treated as not met; the
            // same depth is enforced when a schema is loaded.
            return false;
        }

        // Only the first kind present applies, in the order Not, All, Any, then a field test. A
        // condition with both Not and Field tests only Not.
        if (condition.Not is not null)
        {
            return !Holds(condition.Not, scope, depth + 1);
        }

        if (condition.All is not null)
        {
            // LINQ makes an empty All hold and an empty Any fail.
            return condition.All.All(part => Holds(part, scope, depth + 1));
        }

        if (condition.Any is not null)
        {
            return condition.Any.Any(part => Holds(part, scope, depth + 1));
        }

        if (condition.Field is null)
        {
            return false;
        }

        TemplateField? field = scope.Field(condition.Field);
        string raw = scope.Answer(condition.Field);

        // The tests are tried in the order EqualTo, In, Answered, AtLeast, AtMost, Includes, and
        // only the first one set is used. A field with none of them never holds.
        if (condition.EqualTo is { } expected)
        {
            // Both sides are normalised, so for a bool field an expected "y" matches a recorded
            // "1".
            return Same(field, raw, expected);
        }

        if (condition.In is { } options)
        {
            return options.Any(option => Same(field, raw, option));
        }

        if (condition.Answered is { } answered)
        {
            return IsAnswered(field, raw) == answered;
        }

        if (condition.AtLeast is { } least)
        {
            return ListAnswers.Count(field, raw) >= least;
        }

        if (condition.AtMost is { } most)
        {
            return ListAnswers.Count(field, raw) <= most;
        }

        // Ordinal, so a choice recorded in a different case does not match.
        return condition.Includes is { } chosen
            && ListAnswers.Chosen(raw).Contains(chosen, StringComparer.Ordinal);
    }

    private static bool Same(TemplateField? field, string raw, string expected) =>
        string.Equals(Normalise(field, raw), Normalise(field, expected), StringComparison.Ordinal);

    /// <summary>
    /// A boolean field's answer as the file words it: <c>Yes</c> or <c>No</c>.
    /// </summary>
    /// <remarks>
    /// The one both checking a condition and returning the account to the editor use, so a
    /// form always carries an answer the comparison below recognises.
    /// </remarks>
    public static string Normalise(TemplateField? field, string value)
    {
        string trimmed = (value ?? string.Empty).Trim();
        // An empty answer to a bool field normalises to "No", so an unanswered bool equals "No".
        if (field?.Type != "bool")
        {
            return trimmed;
        }

        // Any other word, such as "on", becomes "No".
        return trimmed.ToLowerInvariant() is "yes" or "y" or "true" or "1" ? "Yes" : "No";
    }

    /// <summary>
    /// Whether a field has an answer: a list needs an entry, any other field needs words.
    /// </summary>
    public static bool IsAnswered(TemplateField? field, string raw) =>
        field?.Type is "list" or "clauses" ? ListAnswers.Count(field, raw) > 0 : !string.IsNullOrWhiteSpace(raw);

    /// <summary>
    /// Every field a condition reads, for checking it names real ones and avoids cycles.
    /// </summary>
    public static IEnumerable<string> FieldsIn(TemplateCondition? condition)
    {
        if (condition is null)
        {
            yield break;
        }

        if (condition.Field is not null)
        {
            yield return condition.Field;
        }

        // Not is often null. The null entry yields nothing because FieldsIn returns early on null.
        // A field read twice is yielded twice.
        foreach (string field in (new[] { condition.Not }).Concat(condition.All ?? [])
                     .Concat(condition.Any ?? [])
                     .SelectMany(FieldsIn))
        {
            yield return field;
        }
    }
}
