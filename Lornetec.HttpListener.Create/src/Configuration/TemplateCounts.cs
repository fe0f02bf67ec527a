using System.Collections.Generic;
using System.Linq;

namespace Lornetec.HttpListener.Create.Configuration;

/// <summary>
/// How many templates and clauses a versioned folder offers. A companion-only entry isn't a
/// template of its own, and a clause placed in a series isn't counted again beside the clause it
/// stands for, so every place that says how many templates a library has asks here.
/// </summary>
public readonly record struct TemplateCounts(int Templates, int Clauses)
{
    /// <summary>How many a folder's candidates offer; the counting's single source of truth.</summary>
    public static TemplateCounts Of(IEnumerable<Template> offered)
    {
        // Companion-only entries go before anything else, so they are never counted as either a
        // template or a clause.
        var templates = offered.Where(template => !template.CompanionOnly).ToList();
        // Keys of clauses offered on their own, outside any series; a series placement of one of
        // these is the duplicate removed below.
        var preferred = templates
            .Where(template => template is { IsClause: true, PositionOf: null })
            .Select(template => template.Key)
            .ToHashSet(System.StringComparer.Ordinal);
        // A clause placed in a series is dropped only when its standalone form is also offered.
        // For example, clause "a" offered alone and in a series counts once, but "b" offered only
        // in a series still counts.
        templates.RemoveAll(template =>
            template is { IsClause: true, PositionOf: { } inSeries }
            && preferred.Contains(TemplateKey.Of(inSeries, template.Library)));
        var clauses = templates.Count(template => template.IsClause);
        // For example, 7 survivors with 5 clauses give 2 templates and 5 clauses.
        return new(templates.Count - clauses, clauses);
    }

    /// <summary>"2 templates and 5 clauses", or whichever half there is of it.</summary>
    public string Words =>
        Clauses == 0 ? Plural(Templates, "template")
        : Templates == 0 ? Plural(Clauses, "clause")
        : Plural(Templates, "template") + " and " + Plural(Clauses, "clause");

    /// <summary>
    /// Zero takes the plural, so an empty folder reads "0 templates".
    /// </summary>
    private static string Plural(int count, string noun) => count == 1 ? $"1 {noun}" : $"{count} {noun}s";
}
