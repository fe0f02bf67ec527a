using System;
using System.Collections.Generic;
using System.Linq;
using Lornetec.HttpListener.Create.Configuration;

namespace Lornetec.HttpListener.Create.Services;

/// <summary>
/// The clause-kind entries of a template library, as plain records.
/// </summary>
public static class ClauseOverviews
{
    public static IReadOnlyList<ClauseOverview> Of(ITemplateLibrary library)
    {
        // OfType drops every id that Find resolves to null, so stale ids never reach the overview.
        var all = library.Ids.Select(id => library.Find(id)).OfType<Template>().ToList();
        // Materialised once, because every clause below scans the whole list of documents for its
        // uses.
        var templates = all.Where(template => !template.IsClause).ToList();
        var clauses = all.Where(template => template.IsClause);
        // Sorted by name in the current culture, ignoring case, so the order follows the reader's
        // locale.
        return clauses
            .OrderBy(clause => clause.Name, System.StringComparer.CurrentCultureIgnoreCase)
            .Select(clause => new ClauseOverview
            {
                Id = clause.Id,
                Name = clause.Name,
                Version = clause.Version,
                Description = clause.Description,
                Category = clause.Category,
                Tags = clause.Tags,
                Position = ClausePositions.PositionOfClause(clause),
                PositionOf = clause.PositionOf,
                PositionOfName = clause.PositionOf is {} of ? library.Find(of)?.Name : null,
                NegotiationNotes = clause.NegotiationNotes,
                Text = Wording(clause),
                Questions = [..clause.Fields.Select(field => field.Label)],
                UsedIn =
                    [
                        ..templates.SelectMany(template => UsesOf(template, clause.Id))
                    ],
            })
            .ToList();
    }

    private static IEnumerable<ClauseUse> UsesOf(Template template, string clauseId)
    {
        // A fixed region wins: a template that places the clause in a region reports only that
        // use, even if a clauses field also offers it.
        if (template.Regions.Values.FirstOrDefault(region => region.Clause == clauseId) is {} region)
        {
            // The last flag is true when the use is conditional, that is, when the region has a
            // When.
            yield return new ClauseUse(template.Id, template.Name, "always", region.When is not null);
            yield break;
        }

        // Only the first clauses field offering the clause counts, so a template yields at most
        // one use.
        if (template.Fields.FirstOrDefault(field => field is { Type: "clauses", Options: var options }
                                                    && options.Any(option => option.Code == clauseId)) is {} field)
            yield return new ClauseUse(template.Id, template.Name, "choice", field.When is not null);
    }

    /// <summary>
    /// The clause's standard wording, or an empty string where its Word file can't be read:
    /// an empty cell rather than a failed load for the whole set.
    /// </summary>
    public static string Wording(Template clause)
    {
        try
        {
            return ClauseText.Standard(clause);
        }
        // One unreadable or mid-write file is an empty cell, not a failed load for the clause set.
        catch (Exception exception) when (exception is System.IO.IOException
                                               or System.UnauthorizedAccessException
                                               || WordFile.Unreadable(exception))
        {
            return string.Empty;
        }
    }
}
