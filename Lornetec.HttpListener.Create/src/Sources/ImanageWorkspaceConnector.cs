using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Lornetec.HttpListener.Create.Configuration;
using Lornetec.HttpListener.Create.Extensibility;
using Lornetec.HttpListener.Create.Services;
using System.Text.RegularExpressions;

namespace Lornetec.HttpListener.Create.Sources;

/// Turns the workspaces visible on an `Imanage` connection into matters, and a cursor into "what changed since".
///
/// Every workspace of every library is read when there is no cursor, when the cursor's whole read is a day old, or when the
/// connection's libraries changed; otherwise only the workspaces edited since each library's mark are read.
public sealed class ImanageWorkspaceConnector(
    Func<string, (IImanageWork Work, string Library)?> connection,
    TimeProvider? clock = null)
    : IMatterConnector
{
    /// How long since the last whole read before the cursor is thrown away and every workspace is read again, so a change
    /// the edit dates missed is caught within a day.
    private static readonly TimeSpan WholeReadEvery = TimeSpan.FromDays(1);

    /// How long a connection's library list is reused by the browse.
    private static readonly TimeSpan BrowsedKept = TimeSpan.FromMinutes(10);

    /// How many workspaces one search asks for and lists.
    private const int BrowseLimit = 50;

    private readonly TimeProvider _clock = clock ?? TimeProvider.System;

    /// When the browse last asked each connection for its libraries, and what it was told — reused for `BrowsedKept`, so
    /// every keystroke in the picker doesn't ask again. The search itself stays current: every keystroke still asks the
    /// server for its matches.
    private readonly ConcurrentDictionary<IImanageWork, (DateTimeOffset Asked, IReadOnlyList<string> Libraries, string Note)> _browsed = new();

    /// Which workspaces are known to have folders — by id. These aren't asked again; the folderless ones are carried in
    /// `Cursor.Folderless` until a folder appears.
    private readonly ConcurrentDictionary<string, bool> _hasFolders = new(StringComparer.Ordinal);

    /// How many folderless matters the note names; the rest are counted.
    private const int FolderlessNamed = 5;

    /// The field that carries a workspace's matter number.
    public const string MatterField = "matter";

    /// <summary>
    /// Matches Descriptor.System.
    /// </summary>
    public string System => "imanage-workspaces";

    public ConnectorDescriptor Descriptor { get; } = new()
    {
        System = "imanage-workspaces",
        Capability = "matters",
        Integration = "imanage",
        Label = "iManage Work workspaces",
        Description = "Each workspace you can see in iManage is a matter, and its documents file into that workspace. Its number is the client and matter numbers "
            + "where the workspace has them, else its name.",
        Provenance = "imanage",
        Settings = [new ConnectorSetting("connection", "iManage connection", "connection:imanage", Required: true)],
        KeyField = "the workspace's id",
        DefaultMap = MatterSourceList.Migrated(null, null, [new FirmConnection { Id = "x", System = "imanage" }])[0].Map,
        SupportsCustomFields = true,
    };

    public async Task<IReadOnlyList<SourceField>> DiscoverAsync(FirmMatterSource source, CancellationToken cancellationToken)
    {
        if (source.Connection is not null && connection(source.Connection) is var (work, library))
        {
            try
            {
                return Fields(await work.CustomFieldLabelsAsync(library, cancellationToken).ConfigureAwait(false));
            }
            catch (Exception exception) when (exception is ImanageSignedOutException or ImanageRefusedException)
            {
                // The customisation page only labels the fields — without it the fields still exist.
                return Fields(null);
            }
        }

        // Thrown when no connection is chosen or when the chosen name doesn't resolve here.
        throw new MatterSourceUnavailableException(string.IsNullOrWhiteSpace(source.Connection)
            ? "Choose the iManage connection its matters come from."
            : $"The iManage connection '{source.Connection}' isn't on this computer yet: publish, then restart Lornetec Create to read its matters.");
    }

    public async Task<MatterRead> ReadAsync(FirmMatterSource source, MatterFieldMap map, string? cursor, CancellationToken cancellationToken)
    {
        if (source.Connection is not null && connection(source.Connection) is var (work, library))
        {
            var since = Cursor.Parse(cursor, library);
            var now = _clock.GetUtcNow();

            // A run that had nothing last time reads every library, and so does a day's cursor.
            if (since is not null && now - since.Whole < WholeReadEvery && since.Set == work.LibrarySet)
            {
                // A null here means some library couldn't list its changes, so control falls
                // through to the whole read below.
                if (await EditedSinceAsync(work, since.Since, cancellationToken).ConfigureAwait(false) is var (workspaces, newest))
                {
                    var changed = workspaces.Select(workspace =>
                    {
                        var row = Row(workspace);
                        return IsMatter(row, map, source.Filter)
                            // A workspace that is no longer a matter is let go of.
                            ? new SourceChange(workspace.Id, row)
                            : new SourceChange(workspace.Id, null);
                    }).ToList();

                    // Every changed workspace leaves the folderless list; those still matters are checked again — only
                    // the changed ones, so the others aren't asked again.
                    var folderless = new Dictionary<string, string>(since.Folderless, StringComparer.Ordinal);
                    // Workspaces that stopped being matters leave the folderless list too, since
                    // their change carries no row.
                    foreach (var each in changed)
                    {
                        folderless.Remove(each.Key);
                    }
                    // Workspaces already known to have folders are skipped inside FolderlessAsync,
                    // so a changed one of those isn't listed again.
                    foreach (var (key, number) in await FolderlessAsync(work, changed.Where(change => change.Row is not null).Select(change => change.Row!), map, cancellationToken).ConfigureAwait(false))
                    {
                        folderless[key] = number;
                    }

                    // Only the marks and the folderless list move forward. Whole, Set and Unseen
                    // stay as the last whole read left them, so incremental reads never postpone
                    // the daily whole read.
                    return MatterRead.Since(changed, (since with { Since = newest, Folderless = folderless }).ToString()) with
                    {
                        Note = Joined(since.Unseen, FolderlessNote(folderless.Values)),
                    };
                }
            }

            try
            {
                // Only the whole read asks for access. An incremental read repeats the note the
                // last whole read stored.
                var access = await work.AccessAsync(cancellationToken).ConfigureAwait(false);
                if (access.Problem is { } problem)
                {
                    throw new MatterSourceUnavailableException(problem);
                }

                // Every library the session can search, or else the one this connection is connected to.
                IReadOnlyList<string> libraries = access.Libraries is { Count: > 0 } listed
                    ? listed
                    : library is { Length: > 0 } ? [library] : [];

                var workspaces = new List<ImanageWorkspace>();
                // Case is ignored, matching the comparer Parse uses for the marks.
                var marks = new Dictionary<string, DateTimeOffset>(StringComparer.OrdinalIgnoreCase);
                foreach (var each in libraries) // Sequential: one session, and a library's cost is its workspaces, not its count.
                {
                    var found = await work.WorkspacesAsync(each, ImanageWorkspaceSearch.All, cancellationToken).ConfigureAwait(false);
                    workspaces.AddRange(found);
                    // Max over no dated workspaces gives null. An empty or undated library is then
                    // marked now, so the next incremental read asks only for later edits.
                    marks[each] = Newest(found) ?? now; // No EditDate in it → nothing in it changed since now.
                }

                var rows = workspaces.Select(Row).Where(row => IsMatter(row, map, source.Filter)).ToList();
                var folderless = await FolderlessAsync(work, rows, map, cancellationToken).ConfigureAwait(false);
                // The last argument counts the workspaces read that weren't kept as matters.
                return MatterRead.Whole(rows, true, new Cursor(now, marks, folderless, work.LibrarySet, access.Note).ToString(), workspaces.Count - rows.Count) with
                {
                    Note = Joined(access.Note, FolderlessNote(folderless.Values)),
                    Folderless = [.. folderless.Keys],
                };
            }
            catch (ImanageSignedOutException)
            { /* Signed out: nothing can be read until someone signs in again. */ }
        }

        // Reached with no connection, one that isn't resolved, or a signed-out session. The sync
        // gets no read instead of an exception.
        return null;
    }

    public async Task<MatterBrowse?> BrowseAsync(FirmMatterSource source, MatterFieldMap map, string term, CancellationToken cancellationToken)
    {
        if (source.Connection is null || connection(source.Connection) is not var (work, library))
        {
            return null;
        }

        try
        {
            var (libraries, note) = await BrowsedAsync(work, library, cancellationToken).ConfigureAwait(false);

            static async Task<IEnumerable<ImanageWorkspace>> OnEach(IReadOnlyList<string> libraries, Func<string, Task<IReadOnlyList<ImanageWorkspace>>> read) =>
                (await Task.WhenAll(libraries.Select(read)).ConfigureAwait(false)).SelectMany(found => found);

            // Each workspace once, even when two libraries both return it, and only those that are matters.
            List<SourceRow> Rows(IEnumerable<ImanageWorkspace> workspaces) =>
                workspaces.DistinctBy(workspace => workspace.Id, StringComparer.OrdinalIgnoreCase).Select(Row).Where(row => IsMatter(row, map, source.Filter)).ToList();

            if (!string.IsNullOrWhiteSpace(term))
            {
                // The server's own workspace search, across every library.
                var matches = await OnEach(libraries, each => work.FindWorkspacesAsync(each, term.Trim(), BrowseLimit, cancellationToken)).ConfigureAwait(false);

                // Each library may return up to BrowseLimit matches. With three libraries that is
                // up to 150, which are reduced to unique matters and then cut to 50.
                return new MatterBrowse([.. Rows(matches).Take(BrowseLimit)], [], [], note);
            }

            // Two lists, each asked independently so a server refusing one doesn't cost the other.
            var recent = OnEach(libraries, each => OrNone(() => work.RecentWorkspacesAsync(each, cancellationToken)));
            var mine = OnEach(libraries, each => OrNone(() => work.MyMattersAsync(each, cancellationToken)));
            await Task.WhenAll(recent, mine).ConfigureAwait(false);

            return new MatterBrowse([], [.. Rows(await recent.ConfigureAwait(false))], [.. Rows(await mine.ConfigureAwait(false))], note);
        }
        catch (ImanageSignedOutException)
        {
            // Not an error from the picker's point of view.
            return null;
        }
    }

    /// The workspaces `read` returns, or none when the server refuses that list.
    private static async Task<IReadOnlyList<ImanageWorkspace>> OrNone(Func<Task<IReadOnlyList<ImanageWorkspace>>> read)
    {
        try
        {
            return await read().ConfigureAwait(false);
        }
        catch (ImanageRefusedException)
        {
            return []; // A server that refuses this list simply has none.
        }
    }

    /// The most recent `EditDate` among them, or none when no workspace carries one.
    private static DateTimeOffset? Newest(IEnumerable<ImanageWorkspace> workspaces) => workspaces.Max(workspace => workspace.EditDate);

    /// What `Work` says about a connection's libraries, per the connection and for `BrowsedKept` — see `_browsed`.
    private async Task<(IReadOnlyList<string> Libraries, string? Note)> BrowsedAsync(IImanageWork work, string library, CancellationToken cancellationToken)
    {
        var now = _clock.GetUtcNow();
        // Two calls arriving together may both ask the server; the later write wins.
        if (_browsed.TryGetValue(work, out var previous) && now - previous.Asked < BrowsedKept)
        {
            return (previous.Libraries, previous.Note);
        }

        var access = await work.AccessAsync(cancellationToken).ConfigureAwait(false);
        if (access.Problem is { } problem)
        {
            throw new MatterSourceUnavailableException(problem);
        }

        // The same fallback as the whole read: the connected library alone when access lists none.
        IReadOnlyList<string> libraries = access.Libraries is { Count: > 0 } found ? found : library.Length > 0 ? [library] : [];
        _browsed[work] = (now, libraries, access.Note);
        return (libraries, access.Note);
    }

    /// `work`'s workspaces edited after their library's mark, when the server could list the changes of every one of them (the
    /// marks are per library — one call each) — and the mark each one advanced to: the newest workspace edit in it, or the
    /// old mark when none of them changed.
    private static async Task<(List<ImanageWorkspace> Edited, IReadOnlyDictionary<string, DateTimeOffset> Since)?> EditedSinceAsync(
        IImanageWork work,
        IReadOnlyDictionary<string, DateTimeOffset> since,
        CancellationToken cancellationToken)
    {
        var edited = new List<ImanageWorkspace>();
        var newest = new Dictionary<string, DateTimeOffset>(StringComparer.OrdinalIgnoreCase);
        foreach (var (library, after) in since)
        {
            var changed = await work.WorkspacesEditedSinceAsync(library, after, cancellationToken).ConfigureAwait(false);
            if (changed is null)
            {
                return null; // The server can't list this library's changes — re-read everything.
            }

            // Only edits strictly after the mark are kept. The workspace whose edit set the mark
            // isn't reported again each run, and one with no EditDate is dropped.
            var edits = changed.Where(workspace => workspace.EditDate > after).ToList();
            edited.AddRange(edits);
            // Every kept edit is later than the old mark, so a mark never moves back.
            newest[library] = Newest(edits) ?? after;
        }

        return (edited, newest);
    }

    /// For each of these matters whose workspace has no folder yet, its number (by key) — so the cursor carries them and the
    /// note names them until a folder appears. A workspace found to have folders is remembered (`_hasFolders`) and not asked
    /// again; one whose folders can't be read isn't counted this time.
    private async Task<Dictionary<string, string>> FolderlessAsync(IImanageWork work, IEnumerable<SourceRow> matters, MatterFieldMap map, CancellationToken cancellationToken)
    {
        var none = new ConcurrentDictionary<string, string>(StringComparer.Ordinal);
        // The list is built before the loop starts, and at most four folder requests run at once.
        await Parallel.ForEachAsync(
                matters.Where(row => row.Key is not null && !_hasFolders.ContainsKey(row.Key)).ToList(),
                new ParallelOptions { MaxDegreeOfParallelism = 4, CancellationToken = cancellationToken },
                async (row, token) =>
                {
                    // Only a positive answer is remembered. A folderless workspace is asked again
                    // on the next whole read or when it changes. One whose folders fail to read
                    // lands in neither list, so it is asked again next time.
                    try { if ((await work.FoldersAsync(row.Key!, token).ConfigureAwait(false)).Count > 0) { _hasFolders[row.Key!] = true; } else { none[row.Key!] = map.Read(row, "number") ?? row.Key!; } }
                    catch (Exception exception) when (exception is not OperationCanceledException) { }
                })
            .ConfigureAwait(false);
        // Copied into a plain dictionary with the same ordinal comparer the cursor uses for
        // folderless keys.
        return new Dictionary<string, string>(none, StringComparer.Ordinal);
    }

    private static string? Joined(params string?[] notes)
    {
        var joined = string.Join(" ", notes.Where(note => !string.IsNullOrEmpty(note)));
        return joined is { Length: > 0 } ? joined : null;
    }

    /// The reminder for the folderless ones, or `null` when there are none.
    public static string? FolderlessNote(IEnumerable<string> numbers)
    {
        var all = numbers.OrderBy(number => number, StringComparer.OrdinalIgnoreCase).ToList();
        if (all.Count == 0)
        {
            return null;
        }

        // With seven numbers this reads "A, B, C, D, E and 2 more". They are sorted with case
        // ignored so the note doesn't change order between runs.
        var named = string.Join(", ", all.Take(FolderlessNamed)) + (all.Count > FolderlessNamed ? $" and {all.Count - FolderlessNamed} more" : string.Empty);
        return all.Count == 1
            ? $"1 matter's workspace has no folder yet: {named}. A Documents folder will be made on first filing"
            : $"{all.Count} matters' workspaces have no folder yet: {named}. A Documents folder will be made in each on first filing";
    }

    /// Where a matter's documents file: its workspace's folder.
    public DmsLocation FolderOf(string value) => ImanageDmsTarget.WorkspaceFolder(value);

    /// One row per workspace, keyed by its id: every custom property it carries, its id and name, the two headings and their
    /// descriptions, its matter number (`MatterNumber`), and `numberedByName` — whether that number fell back to the name.
    public static SourceRow Row(ImanageWorkspace workspace) => new(workspace.Id, new Dictionary<string, object?>(
        workspace.Custom ?? new Dictionary<string, object?>(),
        StringComparer.Ordinal)
        {
            ["id"] = workspace.Id, ["name"] = workspace.Name,
            ["custom1"] = workspace.Custom1, ["custom2"] = workspace.Custom2,
            ["custom1_description"] = workspace.Custom1Description, ["custom2_description"] = workspace.Custom2Description,
            [MatterField] = MatterNumber(workspace),
            ["numberedByName"] = string.IsNullOrWhiteSpace(workspace.Custom2) && workspace.Name.Trim().Length > 0,
        });

    /// The matter number: the client and matter headings joined by '-', else the matter heading alone, else the workspace's
    /// name, else its id.
    public static string MatterNumber(ImanageWorkspace workspace)
    {
        var custom1 = workspace.Custom1?.Trim() ?? "";
        var custom2 = workspace.Custom2?.Trim() ?? "";
        var name = workspace.Name.Trim();
        // Custom1 "1001" and Custom2 "0042" give "1001-0042". A blank Custom1 gives "0042". A
        // blank Custom2 falls to the trimmed name, even if Custom1 is set.
        return custom1.Length > 0 && custom2.Length > 0 ? custom1 + "-" + custom2 : custom2.Length > 0 ? custom2 : name.Length > 0 ? name : workspace.Id;
    }

    public static IReadOnlyList<SourceField> Fields(IReadOnlyDictionary<string, string>? labels)
    {
        // The matter number, the workspace's id and name, then its thirty custom properties under the labels the server
        // gave them, where it gave any.
        List<SourceField> fields =
        [
            new(MatterField, "Matter number (client-matter, else the matter's, else the workspace name)", "text"),
            new("id", "Workspace id", "text"),
            new("name", "Workspace name", "text"),
        ];

        foreach (var i in Enumerable.Range(1, 30))
        {
            fields.Add(new($"custom{i}", Label($"custom{i}"), "text"));
            // Properties 1–12 and 29–30 get a description field. Without a label of its own, a
            // description is named after its property's label plus " (description)", or left
            // unlabelled.
            if (i <= 12 || i >= 29) // These custom properties carry a description too.
            {
                fields.Add(new($"custom{i}_description", Label($"custom{i}_description") ?? (Label($"custom{i}") is { } label ? label + " (description)" : null), "text"));
            }
        }
        return fields;

        string? Label(string name) => labels?.GetValueOrDefault(name);
    }

    /// A matter has a matter number that isn't just its client number, and each non-blank filter value matches its field
    /// (`*` matches anything, case ignored). No filter → no test.
    public static bool IsMatter(SourceRow row, MatterFieldMap map, IReadOnlyDictionary<string, string>? filter = null)
    {
        // A row whose number equals its client number, case ignored, isn't a matter.
        var number = map.Read(row, "number");
        // Each filter value becomes an anchored pattern with only '*' as a wildcard. "10*" matches
        // "1001" and "10" but not "2100". A missing field reads as empty, so only a pattern like
        // "*" matches it. A match taking over a second throws RegexMatchTimeoutException.
        return
            !string.IsNullOrEmpty(number) &&
            !string.Equals(number, map.Read(row, "client.number"), StringComparison.OrdinalIgnoreCase) &&
            (filter ?? new Dictionary<string, string>()).All(each => string.IsNullOrWhiteSpace(each.Value) ||
                Regex.IsMatch(
                    Convert.ToString(row.Fields.GetValueOrDefault(each.Key), CultureInfo.InvariantCulture)?.Trim() ?? "",
                    "^" + Regex.Escape(each.Value.Trim()).Replace("\\*", ".*", StringComparison.Ordinal) + "$",
                    RegexOptions.IgnoreCase | RegexOptions.CultureInvariant,
                    TimeSpan.FromSeconds(1)));
    }

    /// The cursor text the sync stores: when the last whole read ran, each library's mark (its newest workspace edit), the
    /// matters whose workspace still has no folder (key → number), the connection's library set, and the note the last whole
    /// read carried, so a quiet day still repeats it. Unreadable text means "read everything"; a library the cursor doesn't
    /// name has no mark yet. An older text with a single timestamp marks the connection's library.
    private sealed record Cursor(
        DateTimeOffset Whole,
        IReadOnlyDictionary<string, DateTimeOffset> Since,
        IReadOnlyDictionary<string, string> Folderless,
        string Set,
        string? Unseen = null)
    {
        public static Cursor? Parse(string? text, string library)
        {
            var parts = text?.Split('|');
            // The text is "whole|marks|folderless|set|unseen": at least two parts and at most
            // five, or it is unreadable and everything is read again. Timestamps use the "O"
            // format, which never contains '|', ';', '=' or ','.
            if (parts is not [var when, var several, .. { Length: <= 3 } rest] ||
                !DateTimeOffset.TryParse(when, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var whole))
            {
                return null;
            }

            // Each library's mark.
            var since = new Dictionary<string, DateTimeOffset>(StringComparer.OrdinalIgnoreCase);
            // A new-style marks part always holds '=', so it never parses as one timestamp. An
            // empty marks part gives no marks at all.
            if (DateTimeOffset.TryParse(several, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var single))
            {
                since[library] = single; // An older text: one timestamp marking the connection's library.
            }
            else
            {
                // Library names are escaped when written, so a ';' or '=' inside a name can't
                // split a pair. One malformed pair rejects the whole cursor.
                foreach (var pair in several.Split(';', StringSplitOptions.RemoveEmptyEntries).Select(pair => pair.Split('=')))
                {
                    if (pair is not [var key, var at] || !DateTimeOffset.TryParse(at, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var mark))
                    {
                        return null;
                    }

                    since[Uri.UnescapeDataString(key)] = mark;
                }
            }

            // The later fields are optional: an older text lacks them.
            var folderless = rest is [{ Length: > 0 } every, ..] ? every.Split(',').Select(pair => pair.Split('=')).Where(parts => parts.Length == 2).ToDictionary(parts => Uri.UnescapeDataString(parts[0]), parts => Uri.UnescapeDataString(parts[1]), StringComparer.Ordinal) : new Dictionary<string, string>(StringComparer.Ordinal);
            return new(
                whole,
                since,
                folderless,
                rest is [_, { Length: > 0 } any, ..] ? Uri.UnescapeDataString(any) : null,
                rest is [_, _, { Length: > 0 } app] ? Uri.UnescapeDataString(app) : null);
        }

        /// <summary>
        /// The unseen note is appended with its own '|' only when present, so a written text has
        /// four or five parts, within what Parse accepts.
        /// </summary>
        public override string ToString() => FormattableString.Invariant(
            $"{Whole:O}|{string.Join(';', Since.Select(pair => $"{Uri.EscapeDataString(pair.Key)}={pair.Value:O}"))}|{string.Join(',', Folderless.Select(pair => Uri.EscapeDataString(pair.Key) + "=" + Uri.EscapeDataString(pair.Value)))}|{(Set is null ? string.Empty : Uri.EscapeDataString(Set))}{(Unseen is null ? string.Empty : "|" + Uri.EscapeDataString(Unseen))}");
    }
}
