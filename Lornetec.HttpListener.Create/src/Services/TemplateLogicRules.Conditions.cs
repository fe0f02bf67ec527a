using Lornetec.HttpListener.Create.Configuration;

namespace Lornetec.HttpListener.Create.Services;

public static partial class TemplateLogicRules
{
    /// <summary>
    /// Tells what is wrong with a condition, and with each condition it
    /// holds: it nests no deeper than <see cref="MaxDepth"/>, is one of a
    /// test of a question, not, all or any, and tests a question that is
    /// asked where it stands in one way only — as <see cref="Conditions"/>
    /// reads only the first kind and the first test it finds.
    /// </summary>
    /// <param name="template">The template.</param>
    /// <param name="condition">The condition.</param>
    /// <param name="list">The list whose item question the condition is on; null for the form's.</param>
    /// <param name="depth">How deep the condition stands.</param>
    /// <param name="items">Whether it may name a list item's question (a region's condition, whose
    /// place in a repeat the Word template shows).</param>
    public static string? ConditionProblem(
        Template template,
        TemplateCondition condition,
        TemplateField? list,
        int depth,
        bool items)
    {
        if (depth > MaxDepth)
        {
            return $"its conditions nest more than {MaxDepth} deep";
        }

        var kinds = new[]
            {
                condition.Field is null ? null : "field",
                condition.Not is null ? null : "not",
                condition.All is null ? null : "all",
                condition.Any is null ? null : "any",
            }
            .OfType<string>()
            .ToList();

        if (kinds.Count != 1)
        {
            return kinds.Count == 0
                ? "a condition tests nothing"
                : $"a condition is both {string.Join(" and ", kinds)}; give one";
        }

        if (condition.Not is not null)
        {
            return ConditionProblem(template, condition.Not, list, depth + 1, items);
        }

        if ((condition.All ?? condition.Any) is { } parts)
        {
            return parts.Count == 0
                ? $"'{kinds[0]}' holds no conditions"
                : parts
                    .Select(part => ConditionProblem(template, part, list, depth + 1, items))
                    .FirstOrDefault(problem => problem is not null);
        }

        // An item's condition reads its own item's questions, then the form's.
        var id = condition.Field;
        var field = list?.Fields.FirstOrDefault(item => item.Id == id)
            ?? (items ? ListAnswers.AnyField(template, id) : template.Field(id));

        if (field is null)
        {
            return $"'{id}' is answered, which the form does not ask there";
        }

        var tests = new[]
            {
                condition.EqualTo is null ? null : "equals",
                condition.In is null ? null : "in",
                condition.Answered is null ? null : "answered",
                condition.AtLeast is null ? null : "atLeast",
                condition.AtMost is null ? null : "atMost",
                condition.Includes is null ? null : "includes",
            }
            .OfType<string>()
            .ToList();

        if (tests.Count != 1)
        {
            return tests.Count == 0
                ? $"'{id}' is tested for nothing"
                : $"'{id}' is tested by {string.Join(" and ", tests)}; give one test";
        }

        if ((condition.AtLeast ?? condition.AtMost) is { } bound
            && (field.Type is not ("list" or "clauses") || bound < 0))
        {
            return field.Type is "list" or "clauses"
                ? $"'{id}' has at least or at most {bound} items"
                : $"'{id}' is counted, and only a list or a choice of clauses is";
        }

        if (condition.Includes is not null && field.Type != "clauses")
        {
            return $"'{id}' includes a choice, and only a choice of clauses does";
        }

        if (condition.In is { Count: 0 })
        {
            return $"'{id}' is in no values";
        }

        // An enum's answer is one of its codes, so a value no option has is never met.
        var unknown = field.Type == "enum"
            ? (condition.In ?? (condition.EqualTo is null ? [] : [condition.EqualTo]))
                .FirstOrDefault(value => field.Options.All(option => option.Code != value))
            : null;

        return unknown is null
            ? null
            : $"'{id}' is '{unknown}', which is not one of its options";
    }
}
