using System;
using System.Collections.Generic;
using System.Linq;
using DocumentFormat.OpenXml.Wordprocessing;
using Lornetec.HttpListener.Create.Configuration;

namespace Lornetec.HttpListener.Create.Services;

/// <summary>
/// How much of what people answered a draft keeps, read from the <c>documentAnswers</c> setting. <see cref="Printed"/> —
/// the answers the document shows, a list member by its list; <see cref="All"/> — every answer;
/// <see cref="None"/> — nothing at all.
/// </summary>
public static class AnswersKept
{
    public const string All = "all";
    public const string Printed = "printed";
    public const string None = "none";

    public static readonly IReadOnlyList<string> Values = [All, Printed, None];

    public static string Of(ICreateSettings settings)
    {
        // Unset, blank or unknown values fall back to Printed. Surrounding spaces and case are
        // ignored, so " ALL " reads as "all".
        string? kept = settings.Get("documentAnswers")?.Trim().ToLowerInvariant();
        return kept is not null && Values.Contains(kept) ? kept : Printed;
    }

    /// <summary>
    /// The answers this draft keeps: nothing under <see cref="None"/>; all of them under <see cref="All"/>; and under
    /// <see cref="Printed"/> only those the draft shows (<see cref="Shown"/>), leaving out the answers of recorded fields.
    /// </summary>
    public static Dictionary<string, PartAnswer>? Keep(
        string kept,
        Template template,
        IEnumerable<string> printedFields,
        Dictionary<string, PartAnswer> answers,
        ITemplateLibrary? library = null,
        IEnumerable<string>? held = null)
    {
        if (kept == None) return null;
        // Any value other than None or Printed, including one not in Values, keeps every answer.
        // The caller's own dictionary is returned, not a copy.
        if (kept != Printed) return answers;

        HashSet<string> shown = Shown(template, printedFields, library, held);
        // A shown field is still dropped when it is a recorded field. The result always compares
        // keys ordinally, whatever comparer the input used.
        return answers
            .Where(answer => shown.Contains(answer.Key)
                && ListAnswers.AnyField(template, answer.Key) is not { IsRecorded: true })
            .ToDictionary(answer => answer.Key, answer => answer.Value, StringComparer.Ordinal);
    }

    /// <summary>The fields a draft shows: those it prints (a list member by its list), those its fields' conditions,
    /// formulas and dependencies read, and those its regions read, repeat over or take clauses from — its own regions,
    /// and those of the clauses placed in it or <paramref name="held"/>, when a library is given.</summary>
    internal static HashSet<string> Shown(Template template, IEnumerable<string> printedFields, ITemplateLibrary? library, IEnumerable<string>? held = null)
    {
        HashSet<string> shown = new(StringComparer.Ordinal);

        // A printed list member is counted under its list's id, so the list's whole answer is
        // kept.
        foreach (string printed in printedFields)
            shown.Add(ListAnswers.ListOf(template, printed)?.Id ?? printed);

        foreach (TemplateField field in template.Fields)
        {
            shown.UnionWith(Conditions.FieldsIn(field.When));

            foreach (TemplateField member in field.Fields)
                shown.UnionWith(Conditions.FieldsIn(member.When).Select(id => ListAnswers.ListOf(template, id)?.Id ?? id));

            if (field.Compute is { } compute)
                shown.UnionWith(Calculations.Inputs(compute));

            shown.UnionWith(field.DependsOn);
        }

        // Without a library, only the template's own regions are read and held is ignored. Ids
        // that find nothing, or find a template that is not a clause, are skipped.
        IEnumerable<TemplateRegion> reads = template.Regions.Values
            .Concat(library is null
                ? Enumerable.Empty<TemplateRegion>()
                : ClauseForm.PlacedClauses(template).Concat(held ?? [])
                    .Select(id => library.Find(id))
                    .OfType<Template>().Where(clause => clause.IsClause)
                    .SelectMany(clause => clause.Regions.Values));

        foreach (TemplateRegion region in reads)
        {
            shown.UnionWith(Conditions.FieldsIn(region.When));
            if (region.Repeat is { } field) shown.Add(field);
            if (region.Clauses is { } list) shown.Add(list);
        }

        return shown;
    }

    /// <summary>
    /// The fields of <paramref name="template"/> whose printed text is part of the draft — the slots in the body
    /// itself, and those inside clause instances placed there.
    /// Those are the answers "Printed" keeps.
    /// </summary>
    public static IEnumerable<string> PrintedBy(Template template, IEnumerable<string> slotPaths, ITemplateLibrary library)
    {
        foreach (string slot in slotPaths)
        {
            if (!LogicPath.IsClauseSlot(slot))
            {
                // A slot in the body is looked up by the name part of its path. A name the
                // template lacks yields nothing.
                if (template.Slots.TryGetValue(LogicPath.Split(slot).Item1, out TemplateSlotDefinition? direct))
                    yield return direct.Field;
                continue;
            }

            // A clause slot path is the clause id and the slot name, split at the first colon.
            int separator = slot.IndexOf(':', StringComparison.Ordinal);
            if (library.Find(slot[..separator]) is Template clause && clause.Slots.TryGetValue(slot[(separator + 1)..], out TemplateSlotDefinition? placed))
                yield return placed.Field;
        }
    }
}
