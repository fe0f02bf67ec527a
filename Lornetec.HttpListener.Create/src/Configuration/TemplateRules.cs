/*
 * Checks a template before use and returns a sentence naming the first problem found, or null when
 * every check passes. The checks run in a fixed order and stop at the first failure. They cover
 * the shared logic and version rules, field and slot consistency, renamed and retired ids,
 * companion templates, the DocID settings and finally the Word template file, whose slots are
 * reconciled against the template's own. The file is read only after all in-memory checks pass.
 */
using System;
using System.IO;
using System.Linq;
using Lornetec.HttpListener.Create.Services;

namespace Lornetec.HttpListener.Create.Configuration;

public static class TemplateRules
{
    public static string? Problem(Template template)
    {
        var problem = TemplateLogicRules.Problem(template);

        if (problem != null)
        {
            return problem;
        }

        problem = ClausePositions.VersionProblem(template);

        if (problem != null)
        {
            return problem;
        }

        // Ids of the top-level fields in declared order, reused below by the retired and renamed
        // checks.
        var declared = template.Fields.Select(field => field.Id).ToList();

        // Default string equality is case-sensitive, so fields a, b, a form group a with count 2
        // and fail, while a and A do not.
        var duplicated = declared.GroupBy(id => id)
            .FirstOrDefault(group => group.Count() > 1);

        if (duplicated != null)
        {
            return $"field '{duplicated.Key}' is declared twice";
        }

        // A slot may print a top-level field or one of the items listed inside a field, so both
        // sets of ids count as declared.
        var printable = declared.Concat(
            template.Fields.SelectMany(field => field.Fields).Select(item => item.Id)
        ).ToHashSet(StringComparer.Ordinal);

        var unnamed = template.Slots.FirstOrDefault(slot =>
            !printable.Contains(slot.Value.Field)
        );

        // Slots is keyed by slot name, and FirstOrDefault returns a default pair with a null key
        // when nothing matches, so a null key means the check passed.
        if (unnamed.Key != null)
        {
            return $"slot '{unnamed.Key}' prints field '{unnamed.Value.Field}', which it does not declare";
        }

        // A null case is accepted along with the two named values, and the same pattern applies to
        // the print setting below.
        var badCase = template.Slots.FirstOrDefault(slot => slot.Value.Case is not (null or "sentence" or "upper"));

        if (badCase.Key != null)
        {
            return $"slot '{badCase.Key}' has case '{badCase.Value.Case}', which is not 'sentence' or 'upper'";
        }

        var badPrint = template.Slots.FirstOrDefault(slot => slot.Value.Prints is not (null or "itemNumber" or "words"));

        if (badPrint.Key != null)
        {
            return $"slot '{badPrint.Key}' prints '{badPrint.Value.Prints}', which is not 'itemNumber' or 'words'";
        }

        // When the lookup finds no field, its null type also differs from list, so an item-number
        // slot on such a field is rejected here too.
        var numbered = template.Slots.FirstOrDefault(slot =>
            slot.Value.PrintsItemNumber
            && template.Field(slot.Value.Field)?.Type != "list"
        );

        if (numbered.Key != null)
        {
            return $"slot '{numbered.Key}' prints an item's number of '{numbered.Value.Field}', which is not a list question";
        }

        var reused = template.Retired.Fields.FirstOrDefault(retired =>
            declared.Contains(retired.Id)
        );

        if (reused != null)
        {
            return $"field '{reused.Id}' was retired in version {reused.In} and is declared again";
        }

        var oldSlot = template.Retired.Slots.FirstOrDefault(template.Slots.ContainsKey);

        if (oldSlot != null)
        {
            return $"slot '{oldSlot}' was retired and is used again";
        }

        // Pairs each field's current id with every id it had before, and a field with no previous
        // ids adds nothing.
        var renamed = template.Fields.SelectMany(field =>
            field.PreviousIds.Select(former => (field.Id, former))
        ).ToList();

        var stillThere = renamed.FirstOrDefault(pair =>
            declared.Contains(pair.former)
        );

        // The default tuple has a null former id, which stands for no match in this and the later
        // pair checks.
        if (stillThere.former != null)
        {
            return $"field '{stillThere.Id}' had the id '{stillThere.former}' before, which is still declared";
        }

        var claimed = renamed.GroupBy(pair => pair.former).FirstOrDefault(group => group.Count() > 1);

        if (claimed != null)
        {
            return $"two fields both had the id '{claimed.Key}' before";
        }

        var brought = renamed.FirstOrDefault(pair =>
            template.Retired.Fields.Any(retired => retired.Id == pair.former)
        );

        if (brought.former != null)
        {
            return $"field '{brought.Id}' claims '{brought.former}', which was retired";
        }

        // Each companion must name a valid template id other than this one, appear once, carry a
        // non-blank label, and be repeatable exactly when it lists per-copy questions.
        var badCompanion = template.Companions.FirstOrDefault(companion =>
            !TemplateId.IsValid(companion.Template)
        );

        if (badCompanion != null)
        {
            return $"companion '{badCompanion.Template}' is not a template id";
        }

        if (template.Companions.Any(companion => companion.Template == template.Id))
        {
            return "it names itself as a companion";
        }

        var doubled = template.Companions.GroupBy(companion => companion.Template)
            .FirstOrDefault(group => group.Count() > 1);

        if (doubled != null)
        {
            return $"companion '{doubled.Key}' is named twice";
        }

        var unlabeled = template.Companions.FirstOrDefault(companion => string.IsNullOrWhiteSpace(companion.Label));

        if (unlabeled != null)
        {
            return $"companion '{unlabeled.Template}' has no label";
        }

        var repeatable = template.Companions.FirstOrDefault(companion =>
            companion.Repeatable && companion.PerCopy.Count == 0
        );

        if (repeatable != null)
        {
            return $"companion '{repeatable.Template}' can be made more than once but names no question that tells its copies apart";
        }

        var stray = template.Companions.FirstOrDefault(companion =>
            !companion.Repeatable && companion.PerCopy.Count > 0
        );

        if (stray != null)
        {
            return $"companion '{stray.Template}' names questions asked per copy but is made only once";
        }

        // Each DocID part is checked only when present, so a missing DocID or missing part skips
        // its check.
        var idFormat = template.DocId?.Format;

        if (idFormat != null)
        {
            var bad = DocIdStamp.FormatProblem(idFormat);

            if (bad != null)
            {
                return $"its DocID format is wrong: {bad}";
            }
        }

        var idPlacement = template.DocId?.Placement;

        if (idPlacement != null)
        {
            var bad = DocIdStamp.PlacementProblem(idPlacement);

            if (bad != null)
            {
                return $"its DocID placement is wrong: {bad}";
            }
        }

        TemplateLayout word;
        SlotReconciliation plan;

        // Only I/O, access and unreadable-Word errors become a problem message, and any other
        // exception escapes to the caller.
        try
        {
            word = TemplateLayout.Read(template.WordTemplatePath);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException || WordFile.Unreadable(exception))
        {
            return $"its Word template could not be read ({exception.Message})";
        }

        // Compares the template's slots with those found in the Word file, and an unpublishable
        // plan's text becomes the message.
        plan = TemplateSlots.Reconcile(template, word.Slots);

        if (!plan.Publishable)
        {
            return plan.ToString();
        }

        // This last check's result is returned unchanged, so null here means the template passed
        // every rule.
        return TemplateLogicRules.WordProblem(template, word);
    }
}
