using System.Collections.Concurrent;
using Lornetec.HttpListener.Create.Configuration;
using Lornetec.HttpListener.Create.Extensibility;
using Lornetec.HttpListener.Create.Models;
using Lornetec.HttpListener.Create.Services;
using log4net;

namespace Lornetec.HttpListener.Create.Sources;

/// <summary>
/// Builds the connector, and remembers the per-source files, for each matter source in the hub
/// configuration.
/// </summary>
/// <param name="connectors">The connectors built in.</param>
/// <param name="sources">Reads the matter sources in the configuration now, so an edit in the settings
/// app takes effect at the next sync.</param>
/// <param name="connections">The hub's firm connections, whose labels name the sources.</param>
/// <param name="dataRoot">The service's data root.</param>
/// <param name="listState">The matter list state, which the per-source files are chosen by.</param>
/// <param name="sameMatterBy">Reads which open documents are the same matter now, from the current
/// configuration.</param>
public sealed class MatterSourceHosts(
    MatterConnectorRegistry connectors,
    Func<IReadOnlyList<FirmMatterSource>> sources,
    Func<IReadOnlyList<FirmConnection>> connections,
    string dataRoot,
    string listState,
    Func<string>? sameMatterBy = null)
{
    private static readonly ILog Log = LogManager.GetLogger(typeof(MatterSourceHosts));
    private readonly Lock _lock = new();
    private readonly Dictionary<string, MatterSourceHost> _hosts = new(StringComparer.Ordinal);
    private readonly Dictionary<string, FileMatterSource> _copies = new(StringComparer.OrdinalIgnoreCase);
    private IReadOnlyList<FirmMatterSource>? _current;
    private string? _sameMatterBy;

    /// <summary>The matter sources in the configuration now.</summary>
    public IReadOnlyList<FirmMatterSource> Current
    {
        get
        {
            lock (_lock)
            {
                // A sync takes the connectors first, and the merged source then reads these directly.
                if (_current == null)
                {
                    var list = sources();
                    // Read along with the list, so the merged source joins documents by the same
                    // configuration the sources came from.
                    _sameMatterBy = sameMatterBy?.Invoke();
                    _current = list;
                }
                return _current;
            }
        }
    }

    /// <summary>The connectors for the matter sources in the configuration now.</summary>
    /// <remarks>
    /// A source whose system has no plugin is left out, and reported.
    /// </remarks>
    public IReadOnlyList<ICreateConnector> Connectors()
    {
        // Both are read before the lock is taken, so reading the configuration never holds it.
        // They are stored together below, replacing whatever Current had cached.
        var list = sources();
        var joinedBy = sameMatterBy?.Invoke();

        // Kept together, the same reading as its merged source.
        lock (_lock)
        {
            _current = list;
            _sameMatterBy = joinedBy;
            var found = new List<ICreateConnector>();
            foreach (var source in list)
            {
                var connector = connectors.For(source.System);
                if (connector is null)
                {
                    Log.Warn($"No plugin reads matters from '{source.System}', so the matter source '{source.Id}' is not synced.");
                    continue;
                }

                // A host is kept per system and id. A source moved to another system gets a new
                // host, while other edits reach the existing host through its lookup of Current.
                var key = source.System + "|" + source.Id;
                if (!_hosts.TryGetValue(key, out var host))
                {
                    var id = source.Id;
                    // The label is read only when the host is first built, so this host's files
                    // stay where they were if the label changes later.
                    var customer = connections().FirstOrDefault(connection => connection.Id == source.Connection)?.Label;
                    _hosts[key] = host = new MatterSourceHost(
                        connector,
                        () => Current.FirstOrDefault(current => current.Id == id && current.System == source.System),
                        connections,
                        MatterSourceFiles.For(source, dataRoot, listState, customer),
                        null,
                        source.System == "imanage-workspaces" ? customer ?? source.Connection : null);
                }

                found.Add(host);
            }

            return found;
        }
    }

    /// <summary>
    /// The source a document is matched against: the hand-kept list, then a copy of each matter source
    /// that is saved into the service.
    /// </summary>
    public IMatterSource Matters(IMatterSource handKept) =>
        new MergedMatterSource(handKept.Label,
            () =>
            {
                var sources = new List<IMatterSource> { handKept };
                sources.AddRange(Copies());
                return [.. sources];
            },
            () =>
            {
                // Reading Current first makes sure _sameMatterBy has been read from the
                // configuration at least once, since the two are only ever set together.
                _ = Current;
                lock (_lock)
                {
                    return _sameMatterBy;
                }
            });

    /// <summary>What the sources are called, for a report.</summary>
    public string? Label =>
        Current.FirstOrDefault()?.System switch
        {
            "sharepoint-list" => "SharePoint",
            "imanage-workspaces" => "iManage Work",
            null => null,
            var system => connectors.For(system)?.Descriptor.Label ?? system,
        };

    /// <summary>Where each matter source is copied to, for one that saves or freezes.</summary>
    private IEnumerable<IMatterSource> Copies()
    {
        var list = Current;
        lock (_lock)
        {
            var copies = new List<IMatterSource>();
            foreach (var source in list)
            {
                var files = MatterSourceFiles.For(source, dataRoot, listState);
                // The hand-kept list is already placed first in the merged source, so it is not
                // added again.
                if (files.HandKept)
                {
                    continue;
                }

                // Keyed by path, ignoring case, so sources that share a file share one reader.
                if (!_copies.TryGetValue(files.Matters, out var copy))
                {
                    _copies[files.Matters] = copy = new FileMatterSource(files.Matters,
                        connections().FirstOrDefault(connection => connection.Id == source.Connection)?.Label
                            ?? source.Id);
                }

                copies.Add(copy);
            }

            // Beside the synced copies, so a match can survive that the source has since dropped.
            if (!_copies.TryGetValue(PickedPath, out var picked))
            {
                _copies[PickedPath] = picked = new FileMatterSource(PickedPath, "matters picked live");
            }

            copies.Add(picked);
            return copies;
        }
    }

    private string PickedPath => Path.Combine(dataRoot, "matters", "picked.json");

    /// <summary>
    /// Asks each matter source directly, rather than the last sync's copy, and pools what they answer.
    /// </summary>
    public async Task<LiveMatters> BrowseAsync(string? term, CancellationToken cancellationToken)
    {
        var found = new List<MatterRecord>();
        var recent = new List<MatterRecord>();
        var mine = new List<MatterRecord>();
        string? problem = null;
        string? note = null;

        foreach (var raw in Current)
        {
            var source = MatterSourceList.Upgraded(raw);
            var connector = connectors.For(source.System);
            if (connector is null)
            {
                continue;
            }

            // A source whose field map does not parse is left out of the browse without a report.
            var map = MatterFieldMap.Parse(source.Map, source.Key);
            if (map is null)
            {
                continue;
            }

            MatterBrowse? browse;
            try
            {
                browse = await connector.BrowseAsync(source, map, term, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                Log.Warn($"Browsing the matter source '{source.Id}' live failed.", ex);
                // Only the first failure is reported, and the remaining sources are still asked.
                // Cancellation is not caught, so it ends the whole browse.
                problem ??= ex.Message;
                continue;
            }

            if (browse is null)
            {
                continue;
            }

            // Only the first source's note is kept.
            note ??= browse.Note;

            var context = new MatterRowContext(
                source.Id, connector.Descriptor.Provenance, source.Connection, connections(), connector.FolderOf);
            IEnumerable<MatterRecord> From(IEnumerable<SourceRow> rows) =>
                rows.Select(row => map.ToMatter(row, context)).OfType<MatterRecord>();
            found.AddRange(From(browse.Found));
            recent.AddRange(From(browse.Recent));
            mine.AddRange(From(browse.Mine));
        }

        // Remembered, so each matter offered can be picked afterwards.
        foreach (var matter in found.Concat(recent).Concat(mine))
        {
            // A matter without an id is not remembered, so Remember can never pick it.
            if (matter.Id is not null)
            {
                _seen[matter.Id] = matter;
            }
        }

        // Keeps the first matter for each id, or for each number when there is no id, so an
        // earlier source wins over a later one.
        List<MatterRecord> DistinctById(List<MatterRecord> matters) =>
            matters.DistinctBy(matter => matter.Id ?? matter.Number, StringComparer.Ordinal).ToList();

        return new LiveMatters(DistinctById(found), DistinctById(recent), DistinctById(mine), problem, note);
    }

    /// <summary>Puts a matter a live browse offered at the head of the picks.</summary>
    public bool Remember(string id)
    {
        // Only a matter offered by a browse through this instance can be remembered; any other id
        // returns false and writes nothing.
        if (!_seen.TryGetValue(id, out var matter))
        {
            return false;
        }

        // The folder must exist before the file can be written.
        Directory.CreateDirectory(Path.GetDirectoryName(PickedPath)!);

        StoreLock.With(PickedPath, () =>
        {
            var picked = new List<MatterRecord>();
            try
            {
                if (File.Exists(PickedPath))
                {
                    // A file holding JSON null reads as no picks.
                    picked = System.Text.Json.JsonSerializer.Deserialize<List<MatterRecord>>(
                                 AtomicFile.ReadAllText(PickedPath), CreateJson.Options)
                             ?? [];
                }
            }
            catch (System.Text.Json.JsonException ex)
            {
                // Recoverable: the worst a bad file costs is the picks in it.
                Log.Warn($"The live matters picked, '{PickedPath}', did not read; starting them again.", ex);
            }

            var next = new List<MatterRecord> { matter };
            // Any earlier pick of the same id is dropped, so each matter appears once. With 500
            // already kept, the new pick and the 499 newest others are written, and the oldest
            // falls off.
            next.AddRange(picked.Where(each => each.Id != id).Take(PickedKept - 1));
            AtomicFile.WriteAllText(PickedPath, System.Text.Json.JsonSerializer.Serialize(next, CreateJson.Options));
            return next.Count;
        });
        return true;
    }

    /// <summary>That many picks are kept, per data root.</summary>
    private const int PickedKept = 500;

    /// <summary>Matters the live browses offered, so each can be remembered once picked.</summary>
    private readonly ConcurrentDictionary<string, MatterRecord> _seen = new(StringComparer.Ordinal);
}
