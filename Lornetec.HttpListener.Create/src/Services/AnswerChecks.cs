namespace Lornetec.HttpListener.Create.Services;

using Lornetec.HttpListener.Create.Configuration;

/// <summary>
/// One problem with an answer: the field it concerns, that field's
/// label, and a plain statement of what to do about it.
/// </summary>
public sealed record AnswerProblem(string FieldId, string Label, string Message);

/// <summary>
/// Checks answers against a template's fields and words each problem as what the person filling in
/// should do.
/// </summary>
public static class AnswerChecks
{
    /// <summary>The answer an enumerated field may hold besides its
    /// options.</summary>
    const string NoMarking = "none";

    /// <summary>Every asked field whose answer is missing or
    /// ill-formed, with a message for each.</summary>
    public static IReadOnlyList<AnswerProblem> Problems(
        Template template, IReadOnlyDictionary<string, string> answers)
    {
        // Salutations are prefilled and the asked answers taken before any check, so conditions
        // and values are judged on that set, not on the raw answers.
        Dictionary<string, string> asked =
            Conditions.Asked(template, Prefill.WithSalutations(template, answers));

        List<AnswerProblem> problems = new();

        // A computed field is never checked.
        foreach (TemplateField field in template.Fields)
            if (field.Compute == null && Conditions.IsAsked(template, field, asked))
            {
                // A field with no answer is checked as empty, which leads to the missing-answer
                // message.
                string value = asked.GetValueOrDefault(field.Id) ?? string.Empty;

                if (Problem(template, asked, field, value) is string message)
                    problems.Add(new AnswerProblem(field.Id, field.Label, message));
            }

        return problems;
    }

    /// <summary>The answers without those whose value does not read
    /// as its field's type.</summary>
    public static Dictionary<string, string> Readable(
        Template template, IReadOnlyDictionary<string, string> answers)
    {
        // A copy: the answers passed in stay as they were. Answers with no template field,
        // computed fields and blank values are kept. Only the form of each value is judged, not
        // counts or items.
        Dictionary<string, string> readable = new(answers, StringComparer.Ordinal);

        foreach (TemplateField field in template.Fields)
            if (field.Compute == null
                && readable.TryGetValue(field.Id, out string? value)
                && ValueProblem(field, value) != null)
                readable.Remove(field.Id);

        return readable;
    }

    /// <summary>What is wrong with one answer, or null.</summary>
    static string? Problem(
        Template template, IReadOnlyDictionary<string, string> asked,
        TemplateField field, string value)
    {
        if (!Conditions.IsAnswered(field, value))
        {
            // A missing answer matters only where it blocks finishing.
            if (!field.BlocksFinish)
                return null;

            return field.Type switch
            {
                "list" => $"Add at least one {InSentence(field.Item ?? "item")}.",
                "clauses" => $"Choose at least one of the {InSentence(field.Label)}.",
                _ => $"Enter the {InSentence(field.Label)}."
            };
        }

        // Only one problem is reported per field, the first found: count, then items, then the
        // value itself.
        return CountProblem(field, value)
            ?? ItemProblem(template, asked, field, value)
            ?? ValueProblem(field, value);
    }

    /// <summary>Whether a list or a choice of clauses holds fewer or
    /// more entries than its field allows.</summary>
    static string? CountProblem(TemplateField field, string value)
    {
        if (field.Type is not ("list" or "clauses"))
            return null;

        int count = ListAnswers.Count(field, value);
        string noun = field.Type == "list" ? InSentence(field.Item ?? "item") : "clause";

        // A list with no entries is not held to its minimum here.
        if (field.Min is int minimum && count < minimum && count > 0)
            return $"Add at least {minimum} of {(noun == "clause" ? "the clauses" : noun + "s")}.";

        // Example: a maximum of 3 with 5 entries reads "Keep to at most 3: take 2 out."
        if (field.Max is int maximum && count > maximum)
            return $"Keep to at most {maximum}: take {count - maximum} out.";

        return null;
    }

    /// <summary>The first ill-formed answer inside a list's items,
    /// prefixed with the item's position.</summary>
    static string? ItemProblem(
        Template template, IReadOnlyDictionary<string, string> asked,
        TemplateField list, string value)
    {
        if (list.Type != "list")
            return null;

        AnswerScope outside = new(template, asked);
        var items = ListAnswers.Items(value);

        for (int at = 0; at < items.Count; at++)
        {
            // Conditions inside an item see that item's answers as well as the ones outside it.
            AnswerScope inItem = outside.InItem(list, items[at]);

            // Only the item's fields that are asked within that item.
            foreach (var field in list.Fields
                .Where(question => question.Compute is null && (question.When is not { } condition || Conditions.Holds(condition, inItem)))
                .ToList())
            {
                string entered = items[at].Value(field.Id);

                // Blank item answers are not reported; only the form of what was entered is
                // checked.
                if (string.IsNullOrWhiteSpace(entered))
                    continue;

                // The first problem in any item ends the search. The position counts from 1, as in
                // "Item 2: …".
                if (ValueProblem(field, entered) is { } message)
                    return $"{list.Item ?? "Item"} {at + 1}: {message}";
            }
        }

        return null;
    }

    static string? ValueProblem(TemplateField field, string value)
    {
        // A blank value has no form to check; Problem handles missing answers.
        if (string.IsNullOrWhiteSpace(value))
            return null;

        switch (field.Type)
        {
            case "enum":
                // With no options, any value passes. "none" is accepted as well as the option
                // codes.
                if (field.Options.Count > 0
                    && value is not NoMarking
                    && field.Options.All(option => option.Code != value))
                    return $"Choose the {InSentence(field.Label)} from its options.";

                break;

            case "clauses":
                // Every chosen code must be one that is offered.
                if (field.Options.Count > 0
                    && ListAnswers.Chosen(value).Any(chosen => field.Options.All(option => option.Code != chosen)))
                    return $"Choose the {InSentence(field.Label)} from those offered.";

                break;
        }

        // Runs for every type, including enumerations and clauses that passed their option checks.
        if (!AnswerTypes.Reads(field, value))
            return AnswerTypes.KindOf(field) switch
            {
                Calculations.Kind.Money => $"Enter the {InSentence(field.Label)} as an amount, such as $1,250.00.",
                Calculations.Kind.Date => $"Enter the {InSentence(field.Label)} as a date, such as 8 October 2026.",
                _ => $"Enter the {InSentence(field.Label)} as a number."
            };

        return null;
    }

    /// <summary>A label as it reads inside a sentence: lowercased,
    /// except for words of two or more capitals.</summary>
    internal static string InSentence(string label)
        => string.Join(' ',
            label.Split(' ').Select(
                word => word.Length > 1 && word.All(char.IsAsciiLetterUpper)
                    ? word
                    : word.ToLowerInvariant()));
}
