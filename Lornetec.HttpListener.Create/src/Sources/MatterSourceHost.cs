using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Lornetec.HttpListener.Create.Configuration;
using Lornetec.HttpListener.Create.Extensibility;
using Lornetec.HttpListener.Create.Models;
using Lornetec.HttpListener.Create.Services;
using log4net;

namespace Lornetec.HttpListener.Create.Sources;

/// <summary>
/// Runs one matter source as a connector: reads it through its connector, maps its rows to
/// matters and keeps the copy and the cursor it read with across runs.
/// </summary>
public sealed class MatterSourceHost(
    IMatterConnector connector,
    Func<FirmMatterSource> source,
    Func<IReadOnlyList<FirmConnection>> connections,
    MatterSourceFiles files,
    TimeProvider? clock = null,
    string? summaryFrom = null
) : ICreateConnector
{
    private static readonly ILog Log = LogManager.GetLogger(typeof(MatterSourceHost));
    private static readonly TimeSpan CursorKept = TimeSpan.FromDays(1);

    /// <summary>
    /// The copy is written indented on top of the shared options; the state file is not.
    /// </summary>
    private static readonly JsonSerializerOptions Indented = new(CreateJson.Options) { WriteIndented = true };

    private readonly TimeProvider _clock = clock ?? TimeProvider.System;

    /// <summary>The connector id of this source's copy.</summary>
    public string Id => files.ConnectorId;

    /// <summary>The name given in the list of matter sources.</summary>
    public string Label => files.Label;

    /// <summary>Whether the connector needs a Microsoft 365 sign-in to read.</summary>
    public bool NeedsMicrosoft365 => connector.Descriptor.NeedsMicrosoft365;

    /// <summary>The integration the connector reads through.</summary>
    public string Integration => connector.Descriptor.Integration;

    /// <summary>The files this host writes.</summary>
    public MatterSourceFiles Files => files;

    /// <summary>
    /// Returns NotSynced, leaving the copy and kept state untouched, when the source is off the
    /// list or the connector gives no read. Changes without a kept state or cursor throw; they are
    /// never applied to a copy read without one.
    /// </summary>
    public async Task<ConnectorResult> SyncAsync(ConnectorContext context, CancellationToken cancellationToken)
    {
        // A source taken off the list reads nothing; its last copy is kept.
        if (source() is not { } src)
            return ConnectorResult.NotSynced();

        // A source written in an older form is read in its upgraded form.
        src = MatterSourceList.Upgraded(src);

        // An unreadable map fails before the connector is asked to read.
        var map = MatterFieldMap.Parse(src.Map, src.Key)
            ?? throw new InvalidOperationException(
                $"The matter source '{src.Id}' has a map Create cannot read: "
                + string.Join(" ", MatterFieldMap.Problems(src.Map, [])));

        var rowContext = new MatterRowContext(src.Id, connector.Descriptor.Provenance, src.Connection, connections(),
            connector.FolderOf);
        // The fingerprint is taken from the upgraded source, so a source saved in its older form
        // still continues from its kept cursor.
        var fingerprint = Fingerprint(src);
        var state = Restore(fingerprint);

        // The connector is given the cursor kept from the last read, if any.
        var read = await connector.ReadAsync(src, map, state?.Cursor, cancellationToken).ConfigureAwait(false);
        if (read is null)
            return ConnectorResult.NotSynced();

        // The copy's folder may not yet exist.
        Directory.CreateDirectory(Path.GetDirectoryName(files.Matters)!);

        if (read.Changes is not { } changes)
            return Whole(read, map, rowContext, fingerprint);

        // A change list is only meaningful against kept row numbers and needs a new cursor to
        // save, so without either nothing is written.
        if (state is null || read.Cursor is null)
        {
            throw new InvalidOperationException(
                $"The {Label} gave changes where it was asked for every row; its copy is kept as it was.");
        }

        return Apply(changes, read.Cursor, read.Note, state, map, rowContext);
    }

    /// <summary>
    /// A short hash of the source as configured, so kept state is only reused for the same source.
    /// </summary>
    public static string Fingerprint(FirmMatterSource source)
        // The address and the list are compared case-insensitively.
        => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(MatterSourceList.ToJson([source with
        {
            Site = source.Site?.Trim().TrimEnd('/').ToLowerInvariant(),
            List = source.List?.Trim().ToLowerInvariant()
        }]))))[..16];

    private ConnectorResult Whole(MatterRead read, MatterFieldMap map, MatterRowContext context, string fingerprint)
    {
        var mapped = read.Rows.Select(row => new { Row = row, Matter = map.ToMatter(row, context) }).ToList();
        var listed = mapped.Select(pair => pair.Matter).OfType<MatterRecord>().ToList();

        // Rows that all have no matter number are refused rather than written.
        if (read.Rows.Count > 0 && listed.Count == 0)
        {
            throw new InvalidOperationException(
                $"The {Label} gave {read.Rows.Count} rows and no matter number; its copy is kept as it was.");
        }

        var (count, stamp) = StoreLock.With(files.Matters, () =>
        {
            var existing = ReadHeld();

            // Rows with the same matter number are one matter.
            var wrapped = MatterMerge.Merge(existing, listed.DistinctBy(matter => matter.Number, StringComparer.OrdinalIgnoreCase));

            // A read that did not reach the whole list keeps the held matters it did not reach.
            if (!read.Complete)
            {
                var reached = listed.Select(matter => matter.Number).ToHashSet(StringComparer.OrdinalIgnoreCase);
                var combined = new List<MatterRecord>();
                combined.AddRange(wrapped);
                combined.AddRange(existing.Where(matter => !reached.Contains(matter.Number)));
                wrapped = combined;
            }

            // Writing inside the same StoreLock.With call as the read makes the returned stamp
            // that of this write.
            return (Count: wrapped.Count, Stamp: Write(wrapped));
        });

        // A cursor is kept only after a complete read. The row numbers of a partial read would
        // miss rows, so the kept state is removed and the next sync reads everything.
        if (read.Complete && read.Cursor is not null)
        {
            // The matter number of each keyed row is kept, so the next read's changes find their matter.
            var numbers = mapped
                .Where(pair => pair.Row.Key is not null && pair.Matter is not null)
                .GroupBy(pair => pair.Row.Key!, StringComparer.Ordinal)
                .ToDictionary(group => group.Key, group => group.Last().Matter!.Number, StringComparer.Ordinal);
            Save(new State(fingerprint, read.Cursor, _clock.GetUtcNow(), stamp, numbers));
        }
        else
        {
            Discard();
        }

        var held = $"{count}";
        // Rows without a matter number show in the log only, not in the summary.
        if (read.Skipped > 0)
        {
            held += $"; {read.Skipped} read had no matter number by its map";
        }
        Log.Info($"Matters synced from the {Label}: {held}");
        return new ConnectorResult(true, Summary(count, read.Note), count);
    }

    private ConnectorResult Apply(
        IReadOnlyList<SourceChange> changes, string cursor, string? note, State state, MatterFieldMap map,
        MatterRowContext context)
    {
        // The count is of distinct matter numbers among kept rows, case-insensitive. Two row keys
        // on "M-1" and one on "m-1" count as 1.
        var before = state.Rows.Values.Distinct(StringComparer.OrdinalIgnoreCase).Count();
        if (changes.Count == 0)
        {
            // An unchanged read saves the cursor it returned only once the kept state is at least
            // a day old, so quiet syncs seldom rewrite the state file.
            if (_clock.GetUtcNow() - state.Saved >= CursorKept)
            {
                Save(state with { Cursor = cursor, Saved = _clock.GetUtcNow() });
            }
            Log.Info($"The {Label} is unchanged: {before} matters");
            return new ConnectorResult(true, Summary(before, note), before);
        }

        // The held matters are taken up by number and the changed rows applied to them.
        var (matters, numbers, stamp) = StoreLock.With(files.Matters, () =>
        {
            var existing = ReadHeld();
            var byNumber = new Dictionary<string, MatterRecord>(StringComparer.OrdinalIgnoreCase);
            var changed = new List<string>();
            foreach (var matter in existing)
            {
                // The first held matter wins a duplicate number. Every held number starts in the
                // changed list, so the copy written keeps all held matters in their order, with
                // new ones after.
                if (byNumber.TryAdd(matter.Number, matter))
                {
                    changed.Add(matter.Number);
                }
            }

            var numbers = new Dictionary<string, string>(state.Rows, StringComparer.Ordinal);
            // Each matter number counts the row keys that point to it. Rows "a" and "b" on "M-1"
            // give 2; dropping "a" leaves "M-1" held, and dropping "b" then removes it.
            var rowsOf = numbers.Values.GroupBy(number => number, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.Count(), StringComparer.OrdinalIgnoreCase);

            void ForgetRow(string key)
            {
                if (!numbers.Remove(key, out var number))
                {
                    return;
                }
                if (--rowsOf[number] == 0)
                {
                    // No row holds this matter any more: the matter goes.
                    rowsOf.Remove(number);
                    byNumber.Remove(number);
                }
            }

            foreach (var change in changes)
            {
                if (change.Row is not { } row || map.ToMatter(row, context) is not { } wrapped)
                {
                    // A row that went, or no longer maps to a matter, is forgotten.
                    ForgetRow(change.Key);
                    continue;
                }

                // A row that now means a different matter number is re-keyed.
                MatterRecord? previous = null;
                // The previous matter is taken before ForgetRow, which can remove it from
                // byNumber.
                if (numbers.TryGetValue(change.Key, out var held)
                    && !string.Equals(held, wrapped.Number, StringComparison.OrdinalIgnoreCase))
                {
                    previous = byNumber.GetValueOrDefault(held);
                    ForgetRow(change.Key);
                }

                // The key is absent here when it is new or was just re-keyed. A key already on
                // this number is not counted twice.
                if (!numbers.ContainsKey(change.Key))
                {
                    numbers[change.Key] = wrapped.Number;
                    rowsOf[wrapped.Number] = rowsOf.GetValueOrDefault(wrapped.Number) + 1;
                }

                if (byNumber.TryGetValue(wrapped.Number, out var old))
                {
                    byNumber[wrapped.Number] = MatterMerge.Merge([old], [wrapped])[0];
                }
                else if (previous?.Key is not null && previous.Key == wrapped.Key)
                {
                    // The same matter under another number is the previous matter re-keyed.
                    byNumber[wrapped.Number] = MatterMerge.Merge([previous], [wrapped])[0];
                    changed.Add(wrapped.Number);
                }
                else
                {
                    byNumber[wrapped.Number] = wrapped;
                    changed.Add(wrapped.Number);
                }
            }

            // Numbers whose matter was forgotten drop out here.
            var matters = changed.Distinct(StringComparer.OrdinalIgnoreCase).Where(byNumber.ContainsKey)
                .Select(number => byNumber[number]).ToList();
            return (matters, numbers, Write(matters));
        });

        Save(new State(state.Source, cursor, _clock.GetUtcNow(), stamp, numbers));
        Log.Info($"Matters synced from the {Label}: {changes.Count} rows changed, {matters.Count} matters");
        return new ConnectorResult(true, Summary(matters.Count, note), matters.Count);
    }

    /// <summary>
    /// What a sync says: the count of matters, where they came from when that is given, and the
    /// connector's note.
    /// </summary>
    private string Summary(int count, string? note)
        => (count == 1 ? "1 matter" : $"{count} matters") + (summaryFrom is null ? "" : $" from {summaryFrom}")
            + (note is null ? "" : ". " + note);

    /// <summary>
    /// The copy as it is on disk; one that does not read is read again from the source unless the
    /// copy is kept by hand.
    /// </summary>
    private List<MatterRecord> ReadHeld()
    {
        if (!File.Exists(files.Matters))
        {
            return [];
        }
        try
        {
            // A file holding the JSON literal null reads as an empty copy.
            return JsonSerializer.Deserialize<List<MatterRecord>>(AtomicFile.ReadAllText(files.Matters), CreateJson.Options) ?? [];
        }
        catch (JsonException ex) when (!files.HandKept)
        {
            Log.Warn($"The {Label}'s copy '{files.Matters}' does not read; it is read again from the source.", ex);
            return [];
        }
    }

    private string Write(IReadOnlyList<MatterRecord> matters)
    {
        AtomicFile.WriteAllText(files.Matters, JsonSerializer.Serialize(matters, Indented));
        // The copy was just written, so a stamp exists.
        return Stamp()!;
    }

    /// <summary>
    /// The copy's size and last write time, so a copy changed since it was written can be told,
    /// or <see langword="null"/> when there is no copy.
    /// </summary>
    private string? Stamp()
    {
        var copy = new FileInfo(files.Matters);
        // A 2048-byte copy gives "2048:" followed by its last write time in UTC ticks. Any write
        // by another hand changes it and forces a whole read.
        return copy.Exists ? $"{copy.Length}:{copy.LastWriteTimeUtc.Ticks}" : null;
    }

    /// <summary>
    /// The kept state when it was read under this source and against this copy,
    /// or <see langword="null"/> when there is nothing to continue with.
    /// </summary>
    private State? Restore(string fingerprint)
    {
        var path = files.State;
        if (path is null || !File.Exists(path))
        {
            return null;
        }

        try
        {
            // The state is read with default options, the same ones Save writes it with; both must
            // change together.
            var state = JsonSerializer.Deserialize<State>(AtomicFile.ReadAllText(path));
            if (state is null || string.IsNullOrEmpty(state.Cursor) || state.Rows is null)
            {
                return null;
            }

            if (state.Source != fingerprint)
            {
                Log.Info($"The {Label} changed (its place, connection or map) since its last sync; reading all of it again.");
                return null;
            }

            // A state saved without a stamp, or against a copy that has changed since, cannot be
            // continued.
            if (state.Matters is null || state.Matters != Stamp())
            {
                Log.Info($"The {Label}'s copy changed since its last sync; reading all of it again.");
                return null;
            }

            // Row keys are compared as they are written.
            return state with { Rows = new Dictionary<string, string>(state.Rows, StringComparer.Ordinal) };
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException or NotSupportedException)
        {
            // A kept state that does not read costs only a whole read.
            Log.Warn($"The {Label}'s kept state '{path}' could not be read; reading all of it again.", ex);
            return null;
        }
    }

    private void Save(State state)
    {
        var path = files.State;
        if (path is null)
        {
            return;
        }
        try
        {
            AtomicFile.WriteAllText(path, JsonSerializer.Serialize(state));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Warn($"The {Label}'s cursor could not be kept in '{path}'.", ex);
        }
    }

    private void Discard()
    {
        try
        {
            if (files.State is { } path && File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Warn($"The {Label}'s kept state '{files.State}' could not be removed.", ex);
        }
    }

    /// <summary>
    /// What is kept between runs: the source it was read under, the cursor, when it was saved, the
    /// copy's stamp, and <see cref="Rows"/>, the matter number of each kept row's key.
    /// </summary>
    private sealed record State(string Source, string Cursor, DateTimeOffset Saved, string? Matters,
        Dictionary<string, string> Rows);
}
