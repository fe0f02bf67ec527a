using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Lornetec.HttpListener.Create.Configuration;

namespace Lornetec.HttpListener.Create.Services;

// How clauses held in saved agreements compare against the library as it stands now. A pure report: nothing is written, nothing fetched, nothing served. The caller supplies the library and a way to fill a clause for comparison (`null` is a clause nothing has filled), so it is testable offline.
public static class ClauseCheck
{
    // The only thing the interface branches on: clear to take (`unchanged`), a library that has moved past the held version (`outOfDate`), wording that changed (`edited`), and one the library cannot answer for (`notInLibrary`), which subdivides by `why`.
    public const string Unchanged = "unchanged";
    public const string Edited = "edited"; // held wording differs from the library's
    public const string OutOfDate = "outOfDate"; // the library's current version is newer than the held one
    public const string NotInLibrary = "notInLibrary";
    public const string Retired = "retired"; // `why` under notInLibrary: the library keeps versions of the clause but no current one
    public const string Unknown = "unknown"; // `why` under notInLibrary: the library has nothing under the clause's id
    public const string VersionMissing = "versionMissing"; // `why` under notInLibrary: the clause is held, just not at the version requested

    public static ClauseCheckReport Run(IReadOnlyList<HeldClause> held, ITemplateLibrary library, Func<Template, string> fill, Func<string, PlaybookVerdict?>? playbook = null)
    {
        // Each id and version is filled at most once, also when several held clauses pin the same one.
        Dictionary<(string Id, int Version), string?> standards = [];
        // Misses are cached as null too, so an absent, non-clause or unreadable version is looked
        // up and filled only once.
        string? GetFilledStandard(string id, int version) => standards.TryGetValue((id, version), out string? text) ? text : standards[(id, version)] = library.Find(id, version) is { IsClause: true } source ? Filled(source, fill) : null;
        // One result per held clause, in the order given, duplicates included.
        List<ClauseCheckResult> results = held.Select(clause => Check(clause, library, GetFilledStandard(clause.ClauseId, clause.Version), playbook)).ToList();
        // Retired, unknown and versionMissing all count under notInLibrary. The notApproved count
        // is independent of status.
        return new ClauseCheckReport(results, new ClauseCheckCounts(results.Count, results.Count(result => result.Status == Unchanged), results.Count(result => result.Status == Edited), results.Count(result => result.Status == OutOfDate), results.Count(result => result.Status == NotInLibrary), results.Count(result => result.Playbook?.Verdict == "notApproved")));
    }

    // Matches one held clause to the library. The held text is compared with the standard wording of the version it pinned; a current clause newer than that version makes it out of date, and one the library cannot supply is reported rather than quietly met at another version.
    private static ClauseCheckResult Check(HeldClause held, ITemplateLibrary library, string? standard, Func<string, PlaybookVerdict?>? playbook)
    {
        Template? head = library.Find(held.ClauseId);
        // A template under this id that is not a clause counts as no current clause.
        Template? current = head is { IsClause: true } ? head : null;
        ClauseComparison? changed = standard is null ? null : ClauseRedline.Compare(standard, ClauseText.AsHeld(held.Text, standard));
        // Stays null, not false, when there was nothing to compare, so the result can show "not
        // checked".
        bool? edited = changed is null ? null : changed.Changes > 0;
        // Only ever true when there is no current clause, which is what separates retired from
        // unknown.
        bool history = current is null && library.Versions(held.ClauseId).Count > 0;
        // With a current clause, a newer current version always gives outOfDate whatever the
        // wording, e.g. held at 2 and current at 3. At or below the held version the redline
        // decides between edited and unchanged. With no standard to compare, the result is
        // notInLibrary, which also covers a standard that could not be read.
        string status = current is not null
            ? changed is not null || current.Version > held.Version
                ? current.Version <= held.Version ? (edited == true ? Edited : Unchanged) : OutOfDate
                : NotInLibrary
            : NotInLibrary;
        // A successor is only looked for when the clause is retired.
        Template? superseded = history ? TemplateSuccession.Successor(library, held.ClauseId) : null;
        // The held version when the library still keeps it, else the current clause.
        Template? pinned = library.Find(held.ClauseId, held.Version) ?? current;
        ClauseFamily? family = pinned is null ? null : ClausePositions.FamilyOf(library, pinned);
        return new ClauseCheckResult
        {
            ClauseId = held.ClauseId,
            Version = held.Version,
            // The library's clause wins when it holds one; otherwise the name the held version carried, then the latest version's.
            Name = current?.Name ?? library.Find(held.ClauseId, held.Version)?.Name ?? LatestName(library, held.ClauseId),
            Status = status,
            Edited = edited,
            Changes = changed?.Changes ?? 0,
            Summary = changed?.Summary,
            Segments = edited == true ? changed!.Segments : null,
            Update = status == OutOfDate ? RefillStructure.UpdateOf(held.ClauseId, held.Version, library) : null,
            Why = status != NotInLibrary ? null : current is not null ? VersionMissing : history ? Retired : Unknown,
            SupersededBy = superseded is null ? null : new ClauseSuccessor(superseded.Id, superseded.Name),
            // What this held clause represents, so the staff sees it next to the playbook's verdict, and the preferred wording it points at.
            Position = pinned is not null && pinned.PositionOf is not null || family is not null ? ClausePositions.PositionOfClause(pinned!) : null,
            Preferred = pinned?.PositionOf is not { } end ? null : new ClauseSuccessor(end, family?.Preferred.Name ?? LatestName(library, end) ?? end),
            Playbook = playbook?.Invoke(held.ClauseId)
        };
    }

    // A clause's name at its latest library holding, for results that cannot resolve a clause at the version asked for.
    private static string? LatestName(ITemplateLibrary library, string id)
        => library.Versions(id) is { Count: > 0 } versions ? library.Find(id, versions[^1])?.Name : null;

    // A clause's standard wording as the caller fills it; a source that cannot be read counts as nothing to compare rather than failing the request.
    private static string? Filled(Template clause, Func<Template, string> fill)
    {
        // Only the listed read failures become null; any other exception from the caller's fill
        // propagates out of Run.
        try { return fill(clause); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException || WordFile.Unreadable(exception)) { return null; }
    }
}
