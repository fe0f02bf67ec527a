using Lornetec.HttpListener.Create.Configuration;

namespace Lornetec.HttpListener.Create.Services;

/// <summary>
/// One question a Word document's own fields need: its field ID, a label for it, and the kind of answer it expects.
/// </summary>
public sealed record NewQuestion(string Id, string Label, string Type)
{
    /// <summary>
    /// The answer kinds a question can be declared as. A question of any other kind is declared as <c>text</c>.
    /// </summary>
    private static readonly HashSet<string> Offered = new(StringComparer.Ordinal)
    {
        "text",
        "longText",
        "date",
        "money",
        "bool",
    };

    /// <summary>
    /// The undeclared questions that have a label, once per ID, as form fields to put in the template's document form: filed under
    /// <c>matter</c>, or, when the form has groups but none called <c>matter</c>, under the form's first group.
    /// </summary>
    public static IReadOnlyList<TemplateField> Declared(
        IReadOnlyList<NewQuestion> named,
        IReadOnlyList<string> undeclared,
        Template form)
    {
        // The group is "matter" when there is no form, the form has no groups, or it has a
        // "matter" group. Only otherwise is it the form's first group.
        string group = form is not null && form.Groups.Count > 0 && !form.Groups.Any(each => each.Id == "matter") ? form.Groups[0].Id : "matter";
        List<TemplateField> fields = [];
        // The order follows the named questions. When an ID repeats, its first labelled question
        // wins, and a null list gives no fields.
        fields.AddRange(
            (from question in named ?? []
             where undeclared.Contains(question.Id) && !string.IsNullOrWhiteSpace(question.Label)
             select question)
            .DistinctBy(question => question.Id)
            .Select(question => new TemplateField
            {
                Id = question.Id,
                Label = question.Label.Trim(),
                Type = question.Type is { } type && Offered.Contains(type) ? type : "text",
                Group = group,
            }));

        return [.. fields];
    }
}
