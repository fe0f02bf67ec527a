using System;
using System.Collections.Generic;
using System.Linq;

namespace Lornetec.HttpListener.Create.Configuration;

/// <summary>Template tags: normalising, matching and counting them.</summary>
public static class TemplateTags
{
    /// <summary>Tags as stored and asked: trimmed, one space between words, kept in the order given; blank ones and
    /// repeats (ignoring case) dropped.</summary>
    public static IReadOnlyList<string> Normalise(IEnumerable<string?>? tags) =>
        [.. (tags ?? Array.Empty<string?>())
            .Select(tag => string.Join(' ', (tag ?? string.Empty).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)))
            .Where(tag => tag.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)];

    /// <summary>Whether <paramref name="template"/> carries the tag, compared normalised and ignoring case; a blank
    /// tag matches every template.</summary>
    public static bool Has(Template template, string tag) =>
        string.IsNullOrWhiteSpace(tag) || template.Tags.Contains(Normalise([tag])[0], StringComparer.OrdinalIgnoreCase);

    /// <summary>The tags many templates carry, once each however cased, alphabetical in the user's language, each
    /// with a count of how many of them carry it: what a picker's tag control lists.</summary>
    public static IEnumerable<(string Tag, int Count)> Counted(IEnumerable<Template> templates) =>
        templates.SelectMany(template => template.Tags)
            .GroupBy(tag => tag, StringComparer.OrdinalIgnoreCase)
            .Select(group => (group.First(), group.Count()))
            .OrderBy(entry => entry.Item1, StringComparer.CurrentCultureIgnoreCase);
}
