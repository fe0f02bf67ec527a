using System;
using System.Collections.Generic;
using System.Linq;
using Lornetec.HttpListener.Create.Configuration;

namespace Lornetec.HttpListener.Create.Services;

// Everything output placement reads, gathered in one place.
public sealed record LogicSources(
    ITemplateLibrary? Library,
    IReadOnlyDictionary<string, int>? ClauseVersions = null,
    IReadOnlyDictionary<string, int>? Held = null,
    IReadOnlySet<string>? Present = null,
    Playbook? Playbook = null
)
{
    // With no library and nothing held, positions read straight from their own ids.
    public static LogicSources None { get; } = new(null);

    // The clause like this one found in the document's own copy; otherwise itself.
    public string InPlaceOf(string clauseId, string place)
    {
        // Held wins over ClauseVersions even when ClauseVersions has entries. An empty map counts
        // as holding nothing, so the id comes back unchanged.
        if (Library is null || (Held ?? ClauseVersions) is not { Count: > 0 } held)
            return clauseId;

        // Only places present in the document count.
        if (Present is not null && !Present.Contains(place))
            return clauseId;

        // When no held clause stands in for this one, the id is returned as given.
        return ClausePositions.HeldInPlaceOf(Library, clauseId, held) ?? clauseId;
    }

    // The exact clause that belongs in this place: itself when the document
    // already holds it or one it stands in place of, else the playbook standard.
    public string FixedClause(string clauseId, string place, AnswerScope scope)
    {
        if (Library is null || Playbook is null)
            return clauseId;

        var held = Held ?? ClauseVersions;
        // A null Present admits every place. An empty set admits none.
        var holdsIt =
            held is { Count: > 0 }
            && (Present?.Contains(place) ?? true)
            && (
                held.ContainsKey(clauseId)
                || ClausePositions.HeldInPlaceOf(Library, clauseId, held) is not null
            );
        return holdsIt ? clauseId : Playbooks.StandardFor(Playbook, Library, clauseId, scope);
    }

    // A clause library member by id, in the version the document holds.
    public Template? Clause(string clauseId)
    {
        if (Library is null)
            return null;

        // A version the library cannot find falls back to the unversioned lookup. Only
        // ClauseVersions is read here, never Held.
        var item =
            ClauseVersions?.TryGetValue(clauseId, out var number) == true
                ? Library.Find(clauseId, number) ?? Library.Find(clauseId)
                : Library.Find(clauseId);
        // A template that is found but is not a clause still yields null.
        return item is { IsClause: true } ? item : null;
    }
}
