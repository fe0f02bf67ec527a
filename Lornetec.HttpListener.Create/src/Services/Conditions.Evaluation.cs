using Lornetec.HttpListener.Create.Configuration;

namespace Lornetec.HttpListener.Create.Services;

public static partial class Conditions
{
    /// <summary>
    /// The questions actually asked to produce <paramref name="answers"/>, in order.
    /// </summary>
    /// <remarks>
    /// Evaluates the template's conditions from the account itself, so no record of what the
    /// editor showed has to travel with it. A question that is not asked is not kept. In a list,
    /// each entry is read against each field's own rule, so the fields not asked in an entry are
    /// dropped from that entry; and an entry every field of which is hidden keeps its place, so
    /// the count of entries still carries.
    /// </remarks>
    public static Dictionary<string, string> Asked(Template template, IReadOnlyDictionary<string, string> answers)
    {
        // This is a copy, so the caller's answers are never changed, and lookups are always
        // ordinal whatever comparer the input used.
        Dictionary<string, string> result = new(answers, StringComparer.Ordinal);

        // Dependencies come first, so hiding cascades. If B asks only when A is answered and A is
        // hidden, A is removed first and B's condition then sees A empty.
        foreach (TemplateField field in InDependencyOrder(template.Fields))
        {
            if (field.When is not null && !Holds(field.When, new AnswerScope(template, result)))
            {
                result.Remove(field.Id);
                continue;
            }

            // Only "list" answers are narrowed entry by entry. Other types, and unanswered lists,
            // pass through as recorded.
            if (field.Type != "list" || !result.TryGetValue(field.Id, out string? recorded))
            {
                continue;
            }

            // No entry-level conditions means nothing can be dropped, so the recorded answer is
            // not rebuilt.
            if (field.Fields.All(item => item.When is null))
            {
                continue;
            }

            IReadOnlyList<ListAnswerItem> items = ListAnswers.Items(recorded);

            List<ListAnswerItem> narrowed = items.Select(item =>
            {
                Dictionary<string, string> kept = new(item.Values, StringComparer.Ordinal);
                foreach (TemplateField itemField in InDependencyOrder(field.Fields))
                {
                    // The scope is rebuilt for each field from kept, so later fields see removals
                    // made earlier in the same entry.
                    AnswerScope scope = new(template, result, field, item with { Values = kept });
                    if (itemField.When is not null && !Holds(itemField.When, scope))
                    {
                        kept.Remove(itemField.Id);
                    }
                }

                return item with { Values = kept };
            }).ToList();

            // Removal only shrinks entries, so equal counts mean nothing changed and the recorded
            // string is kept exactly.
            if (narrowed.Zip(items).Any(pair => pair.First.Values.Count != pair.Second.Values.Count))
            {
                result[field.Id] = ListAnswers.ToAnswer(narrowed);
            }
        }

        return result;
    }

    /// <summary>
    /// Whether <paramref name="field"/> is asked at all, under <paramref name="asked"/>.
    /// </summary>
    public static bool IsAsked(Template template, TemplateField field, IReadOnlyDictionary<string, string> asked) =>
        field.When is null
        || Holds(field.When, new AnswerScope(template, asked));

    /// <summary>
    /// The fields in the order their conditions are to be seen, dependencies first.
    /// </summary>
    /// <remarks>
    /// A cycle cannot be valid, but it still has to come out as an order: the walk simply does
    /// not recurse back into a field it is already inside.
    /// </remarks>
    internal static IReadOnlyList<TemplateField> InDependencyOrder(IReadOnlyList<TemplateField> fields)
    {
        // For duplicate ids the first declaration wins, and later fields sharing that id never
        // reach the order.
        Dictionary<string, TemplateField> byId = fields.GroupBy(field => field.Id)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.Ordinal);

        List<TemplateField> ordered = [];
        // 0 means unseen, 1 means being visited, and 2 means placed.
        Dictionary<string, int> state = new(StringComparer.Ordinal);

        void Visit(TemplateField field)
        {
            // Returning on 1 breaks cycles. For A and B reading each other, visiting A places B
            // first.
            if (state.TryGetValue(field.Id, out int current) && current != 0)
            {
                return;
            }

            state[field.Id] = 1;
            foreach (string reference in FieldsIn(field.When))
            {
                // References to fields outside this list, such as top-level fields read from
                // inside a group, do not affect the order.
                if (byId.TryGetValue(reference, out TemplateField? referenced)
                    && state.GetValueOrDefault(referenced.Id) == 0)
                {
                    Visit(referenced);
                }
            }

            state[field.Id] = 2;
            ordered.Add(field);
        }

        foreach (TemplateField field in fields)
        {
            Visit(field);
        }

        return ordered;
    }
}
