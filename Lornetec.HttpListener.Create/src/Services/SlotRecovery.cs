using Lornetec.HttpListener.Create.Configuration;

namespace Lornetec.HttpListener.Create.Services;

/// <summary>
/// What a document said, as the answers it would have been built from.
///
/// An answer is recovered only where the slot was not reworded and all of a field's slots still say the same.
/// </summary>
public static class SlotRecovery
{
    /// <summary>The answer types whose printed text is the answer as given.</summary>
    private static readonly HashSet<string> PrintedAsGiven =
    [
        "text",
        "longText",
        "matterRef",
        "date",
        "money",
    ];

    /// <summary>
    /// What the document's text says, as the API would have been given it: the single fields, and the lists, rebuilt
    /// from their own steps' words.
    /// </summary>
    public static (IReadOnlyDictionary<string, string> Answers, IReadOnlyDictionary<string, string> Filled) Recover(
        Template template, IReadOnlyList<SlotText> slots)
    {
        // Where a slot id comes more than once, the first text wins.
        var filled = slots.GroupBy(slot => slot.SlotId).ToDictionary(group => group.Key, group => group.First().Text, StringComparer.Ordinal);
        var answers = new Dictionary<string, string>(StringComparer.Ordinal);

        // Reworded slots and those printing an item number are left out, since their text is not
        // the answer. Grouping by field checks every slot a field prints in.
        foreach (var group in template.Slots.Where(slot => filled.ContainsKey(slot.Key) && !slot.Value.Reworded && !slot.Value.PrintsItemNumber)
                                            .GroupBy(slot => slot.Value.Field, StringComparer.Ordinal))
        {
            // Computed fields were never given as answers, so none is rebuilt.
            if (template.Field(group.Key) is not { } field || field.Binding?.SourceId == "computed")
                continue;

            var printedTexts = group.Select(slot => filled[slot.Key]).Distinct(StringComparer.Ordinal).ToList();
            // Slots that disagree, or that are empty, give no answer rather than a guessed one.
            if (printedTexts.Count != 1 || printedTexts[0].Length == 0)
                continue;

            // Vertical tabs in the printed text become newlines in the answer.
            var text = printedTexts[0].Replace('\v', '\n');
            if (Given(field, text) is { } answer)
                answers[field.Id] = answer;
        }

        RecoverItems(template, filled, answers);
        return (answers, filled);
    }

    /// <summary>A printed value as the API would have been given it, or null where it cannot be read back.</summary>
    private static string? Given(TemplateField field, string text)
    {
        // These types come back verbatim. An enum needs an exact label match, and an unknown label
        // or any other type gives null, so no answer.
        if (PrintedAsGiven.Contains(field.Type))
            return text;

        // An enum's words are looked up among its options' labels.
        return field.Type == "enum" ? field.Options.FirstOrDefault(option => option.Label == text)?.Code : null;
    }

    /// <summary>
    /// A list's rows, keyed the way the field below it is stamped: the prefix says which item, and the same field
    /// answered in each gave its words again.
    /// </summary>
    private static void RecoverItems(Template template, IReadOnlyDictionary<string, string> filled, Dictionary<string, string> answers)
    {
        var lists = new Dictionary<string, List<(string Key, Dictionary<string, string> Values)>>(StringComparer.Ordinal);
        foreach (var (slotId, text) in filled)
        {
            // Only slot ids stamped with a list key count. The unstamped part must name a template
            // slot.
            var (key, stamped) = LogicPath.Split(slotId);
            if ((stamped is null || !ListAnswers.IsKey(stamped)) || !template.Slots.TryGetValue(key, out var step))
                continue;

            if (ListAnswers.ListOf(template, step.Field) is not { } list)
                continue;

            // This relies on ListOf returning a list that holds step.Field. First throws
            // otherwise.
            var member = list.Fields.First(item => item.Id == step.Field);
            if (!lists.TryGetValue(list.Id, out var rows))
                lists[list.Id] = rows = [];

            // Rows keep the order their keys were first seen. A row is added even when its text is
            // empty or reworded, so the item still counts.
            var row = rows.FindIndex(item => item.Key == stamped);
            if (row < 0)
            {
                rows.Add((stamped, new Dictionary<string, string>(StringComparer.Ordinal)));
                row = rows.Count - 1;
            }

            if (text.Length > 0 && !step.Reworded && !step.PrintsItemNumber)
            {
                if (Given(member, text.Replace('\v', '\n')) is { } answer)
                    rows[row].Values.TryAdd(member.Id, answer);
            }
        }

        // A list's answer replaces any single answer recovered under the same id.
        foreach (var (listId, rows) in lists)
            answers[listId] = ListAnswers.ToAnswer(rows.Select(item => new ListAnswerItem(item.Key, item.Values)));
    }
}
