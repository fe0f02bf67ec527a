/*
 * Fills blank salutation answers from the first item of the list each one points at.
 * ComputedResolver.SalutationListOf maps a field's binding path to a list field id. The list's
 * question bound to item.salutation then supplies the first item's value. The method works on a
 * copy of the answers.
 */
using Lornetec.HttpListener.Create.Configuration;

namespace Lornetec.HttpListener.Create.Services;

public sealed partial class Prefill
{
    public static Dictionary<string, string> WithSalutations(Template template, IReadOnlyDictionary<string, string> answers)
    {
        var result = new Dictionary<string, string>(answers, StringComparer.Ordinal);
        foreach (var field in template.Fields)
        {
            var path = field.Binding?.EntityPath;
            if (path is null) continue;

            var list = ComputedResolver.SalutationListOf(path);
            // An author's own word wins -- an addressee is only guessed where nothing is given.
            if (list is null || !string.IsNullOrWhiteSpace(answers.GetValueOrDefault(field.Id))) continue;

            var question = template.Field(list)?.Fields.FirstOrDefault(item => item.Binding?.EntityPath == ItemPath + "salutation");
            var first = question is null ? null : ListAnswers.Items(answers.GetValueOrDefault(list))?.FirstOrDefault();
            var salutation = first?.Value(question!.Id);
            // An empty or missing salutation leaves the field as it was given.
            if (salutation is { Length: > 0 }) result[field.Id] = salutation;
        }

        return result;
    }
}
