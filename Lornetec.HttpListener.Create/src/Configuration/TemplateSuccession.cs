using System;
using System.Collections.Generic;
using System.Linq;

namespace Lornetec.HttpListener.Create.Configuration;

/// <summary>The template library's retirement-by-succession lookup: the chain a published successor declares,
/// followed from where it was asked.</summary>
public static class TemplateSuccession
{
    /// <summary>The template a caller asking for <paramref name="id"/> is offered instead: the first template along
    /// its succession chain that <paramref name="library"/> holds; <c>null</c> when the library still holds
    /// <paramref name="id"/> itself, or when the chain reaches none it holds. A cycle ends the walk at the first
    /// repeat.</summary>
    public static Template? Successor(ITemplateLibrary library, string id)
    {
        // A template the library still holds is never redirected, whatever successor is named for
        // it.
        if (library.Find(id) is not null)
        {
            return null;
        }

        // The seen set starts with id, so a chain that leads back to the start stops. With A→B→A
        // and neither held, B is checked, A repeats, and the result is null.
        HashSet<string> seen = [id];
        for (var next = library.SupersededBy(id); next is not null && seen.Add(next); next = library.SupersededBy(next))
        {
            // Links the library no longer holds are passed over. With A→B→C and only C held, A is
            // offered C.
            if (library.Find(next) is { } successor)
            {
                return successor;
            }
        }

        return null;
    }

    /// <summary>Which template id is offered to a caller asking for <paramref name="id"/>: <paramref name="id"/>
    /// itself when the library holds it, otherwise its successor's; <c>null</c> when there is neither.</summary>
    public static string? Offered(ITemplateLibrary library, string id) =>
        library.Find(id) is not null ? id : Successor(library, id)?.Id;

    /// <summary>The answers a caller recorded for <paramref name="from"/>, carried over to
    /// <paramref name="successor"/>: each successor field the old template also had, with a non-blank answer; an enum
    /// field's only when the successor still offers that code.</summary>
    public static Dictionary<string, string> AnswersFor(
        Template from, Template successor, IReadOnlyDictionary<string, string> answers) =>
        successor.Fields
            .Where(field => from.Field(field.Id) is not null && answers.TryGetValue(field.Id, out var value)
                && !string.IsNullOrWhiteSpace(value)
                && (field.Type != "enum" || !field.Options.All(option => option.Code != value)))
            .ToDictionary(field => field.Id, field => answers[field.Id], StringComparer.Ordinal);
}
