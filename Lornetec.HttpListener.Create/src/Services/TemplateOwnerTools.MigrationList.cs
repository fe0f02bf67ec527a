using System.Globalization;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using Lornetec.HttpListener.Create.Configuration;
using Lornetec.HttpListener.Create.Extensibility;
using Lornetec.HttpListener.Create.Models;
using Lornetec.HttpListener.Create.Sources;

namespace Lornetec.HttpListener.Create.Services;

public sealed partial class TemplateOwnerTools
{
    /// <summary>
    /// Copies a draft saved in the template library to this computer so it can
    /// be edited here.
    /// </summary>
    /// <remarks>
    /// The draft folder appears whole or not at all: the copy is fetched
    /// beside it and only then given its name, and one that cannot be read
    /// whole is removed again. A draft this computer has already is refused
    /// rather than overwritten.
    /// </remarks>
    public async Task OpenLibraryDraftAsync(string id, CancellationToken cancellationToken)
    {
        var publisher = Publisher("This computer has no template library set.");
        // An id that fails validation is reported as absent from the library before it is used to
        // build any path.
        if (!TemplateId.IsValid(id))
            throw DraftNotInLibrary();
        if (DraftIds().Contains(id))
            throw new OwnerToolsRefusedException(OwnerToolsRefusedException.Kinds.Conflict, "draftExists",
                "This computer has a draft of this one already: open it from Drafts.");

        var saved = await LibraryDrafts.ReadSavedAsync(publisher, id, cancellationToken).ConfigureAwait(false)
            ?? throw DraftNotInLibrary();
        var folder = DraftFolder(id);
        var opening = folder + ".opening";
        // A staging folder left by an earlier interrupted open is cleared so its files are not
        // mixed into this copy.
        if (Directory.Exists(opening))
            Directory.Delete(opening, recursive: true);
        // The trailing separator keeps a sibling such as "x.opening2" from passing the prefix test
        // below; a saved name like "../other" resolves outside this root and is refused.
        var root = Path.GetFullPath(opening) + Path.DirectorySeparatorChar;
        try
        {
            foreach (var name in saved.Files)
            {
                var path = Path.GetFullPath(Path.Combine(opening, name));
                if (!path.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                    throw DraftNotInLibrary();
                var bytes = await publisher.ReadAsync(LibraryDrafts.PathOf(id, name), cancellationToken).ConfigureAwait(false)
                    ?? throw new OwnerToolsRefusedException(OwnerToolsRefusedException.Kinds.NotFound, "draftIncomplete",
                        "Not all of the draft is in the library yet. " + saved.By + " can open it and save it again.");
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                await File.WriteAllBytesAsync(path, bytes, cancellationToken).ConfigureAwait(false);
            }
            // The draft gets its real name only after every file is written, so a cancelled or
            // failed copy never leaves a half-filled draft folder under that name.
            Directory.Move(opening, folder);
        }
        finally
        {
            // After a successful move the staging folder no longer exists, so this only removes a
            // partial copy left by a failure or cancellation.
            if (Directory.Exists(opening))
                Directory.Delete(opening, recursive: true);
        }
        DraftChanged(id, false);
    }

    private static Template? FormOf(byte[]? bytes)
    {
        if (bytes is null)
            return null;
        try
        {
            return JsonSerializer.Deserialize<Template>(bytes, CreateJson.Options);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static OwnerToolsRefusedException DraftNotInLibrary() =>
        new(OwnerToolsRefusedException.Kinds.NotFound, "draftNotInLibrary",
            "The library has no such draft: it may have been published or deleted.");

    private void ShareDraft(string id)
    {
        if (DraftUploads is { } uploads && _systems.Publisher is { IsAvailable: true } publisher)
            uploads.Saved(publisher, id, DraftFolder(id), Who(), _clock.GetUtcNow());
    }

    private void UnshareDraft(string id)
    {
        if (DraftUploads is { } uploads && _systems.Publisher is { IsAvailable: true } publisher)
            uploads.Removed(publisher, id);
    }

    /// <summary>Where <paramref name="words"/> stands as the whole of its own.</summary>
    private static IEnumerable<int> WholeWordsAt(string text, string words)
    {
        // Each search resumes after the previous match, so overlapping matches are not reported:
        // "aa" in "aaa" yields only 0.
        for (var at = text.IndexOf(words, StringComparison.Ordinal); at >= 0;
            at = text.IndexOf(words, at + words.Length, StringComparison.Ordinal))
        {
            var after = at + words.Length;
            // A boundary is needed only where the phrase itself starts with a letter or digit:
            // "cat" in "cat category" yields 0, but not 4.
            var beforeBreaks = at == 0 || !char.IsLetterOrDigit(text[at - 1]) || !char.IsLetterOrDigit(words[0]);
            var afterBreaks = after == text.Length || !char.IsLetterOrDigit(text[after])
                || !char.IsLetterOrDigit(words[^1]);
            if (beforeBreaks && afterBreaks)
                yield return at;
        }
    }

    /// <summary>
    /// Keeps what this session has learned in the library so the next one
    /// starts where it left off.
    /// </summary>
    /// <remarks>
    /// Taken first from the library: where several creators work on one
    /// library, what the last of them learned is here already rather than in
    /// an old copy overtaking it. Quiet when there is no library or it will
    /// not be written: the session goes on exactly as it has been, and the
    /// next call tries again.
    /// </remarks>
    public async Task KeepMigrationListAsync(MigrationWorkspace workspace, CancellationToken cancellationToken)
    {
        var publisher = _systems.Publisher;
        if (publisher is not { IsAvailable: true })
            return;
        // If the library is there but could not be read, nothing is written, so a list this
        // session never saw is not replaced.
        if (!await RestoreMigrationListAsync(workspace, cancellationToken).ConfigureAwait(false))
            return;
        try
        {
            var list = JsonSerializer.SerializeToUtf8Bytes(workspace.List(), ListJson);
            if (workspace.Saved is { } saved && list.AsSpan().SequenceEqual(saved))
                return;
            await publisher.WriteAsync(MigrationListPath, list, cancellationToken).ConfigureAwait(false);
            // Saved changes only after a successful write, so a failed write is tried again on the
            // next call.
            workspace.Saved = list;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException
            or InvalidOperationException)
        {
        }
    }

    /// <summary>Brings what the last session kept here into memory, once.</summary>
    /// <returns>false when the library is there and would not be read.</returns>
    private async Task<bool> RestoreMigrationListAsync(MigrationWorkspace workspace, CancellationToken cancellationToken)
    {
        if (workspace.Restored || _systems.Publisher is not { IsAvailable: true } publisher)
            return true;
        // Marked before the read: after one failed read, later calls skip reading and go on to
        // write.
        workspace.Restored = true;
        try
        {
            var bytes = await publisher.ReadAsync(MigrationListPath, cancellationToken).ConfigureAwait(false);
            if (bytes is not null)
                workspace.Remember(JsonSerializer.Deserialize<List<MigrationWorkspace.Listed>>(bytes, ListJson) ?? []);
            // Saved holds the list as it stands after merging, which KeepMigrationListAsync
            // compares against before writing.
            workspace.Saved = JsonSerializer.SerializeToUtf8Bytes(workspace.List(), ListJson);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException
            or InvalidOperationException)
        {
            return false;
        }
    }

    public string MigrationPack(MigrationWorkspace workspace, IReadOnlyList<string> sources, string? report = null)
    {
        // A random eight-character folder keeps two packs made on the same day from overwriting
        // each other, since the zip is named only by date.
        var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "Lornetec Create",
            Guid.NewGuid().ToString("N")[..8])).FullName;
        var path = Path.Combine(folder, $"Templates for Lornetec {_clock.GetLocalNow():yyyy-MM-dd}.zip");

        var summary = new StringBuilder("What Lornetec Create found in each file.\r\n");
        var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
        {
            // Only exact duplicates are skipped here; different paths that give the same entry
            // name are renamed by UniqueName.
            foreach (var source in sources.Distinct(StringComparer.Ordinal))
            {
                var entry = Entry(workspace, source);
                byte[] bytes;
                try
                {
                    bytes = MigrationWorkspace.Bytes(entry);
                }
                catch (IOException ex)
                {
                    // A file that cannot be read stops the whole pack.
                    throw new OwnerToolsRefusedException(OwnerToolsRefusedException.Kinds.NotFound,
                        "migrationSourceGone", ex.Message + " Add it again.");
                }
                var name = UniqueName(taken, entry.Folder.Length == 0 ? entry.Name : entry.Folder + "/" + entry.Name);
                using (var stream = zip.CreateEntry(name).Open())
                    stream.Write(bytes);

                summary.Append(CultureInfo.InvariantCulture, $"\r\n{name}\r\n");
                try
                {
                    var assessment = AssessMigration(workspace, source);
                    summary.Append(CultureInfo.InvariantCulture, $"  Format: {assessment.Format?.Label ?? "not recognised"}\r\n");
                    if (assessment.Pathway?.Summary is { Length: > 0 } pathway)
                        summary.Append(CultureInfo.InvariantCulture, $"  {pathway}\r\n");
                    if (assessment.Unsupported is { Length: > 0 } unsupported)
                        summary.Append(CultureInfo.InvariantCulture, $"  Not carried: {unsupported}\r\n");
                    foreach (var finding in assessment.Findings)
                        summary.Append(CultureInfo.InvariantCulture, $"  - {finding.Text}\r\n");
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    summary.Append(CultureInfo.InvariantCulture, $"  Not read: {ex.Message}\r\n");
                }
            }
            // StreamWriter with Encoding.UTF8 writes a byte-order mark at the start of the page.
            using (var page = new StreamWriter(zip.CreateEntry(MigrationPackSummary).Open(), Encoding.UTF8))
                page.Write(summary.ToString());
            // The report page is added only when it has visible text.
            if (!string.IsNullOrWhiteSpace(report))
            {
                using var page = new StreamWriter(zip.CreateEntry(MigrationReportPage).Open(), Encoding.UTF8);
                page.Write(report);
            }
        }
        return path;
    }

    private static string UniqueName(HashSet<string> taken, string name)
    {
        var baseName = Path.ChangeExtension(name, null);
        var extension = Path.GetExtension(name);
        // The first clash gives " (2)", then " (3)": "a/Form.docx" taken becomes "a/Form
        // (2).docx". Comparison ignores case, so "Form.DOCX" clashes too.
        for (var n = 1; !taken.Add(name); n++)
            name = $"{baseName} ({n + 1}){extension}";
        return name;
    }

    /// <summary>
    /// Picks the most recently recorded record for the key, or null when there is none.
    /// </summary>
    private static (string, MigrationRecord)? RecordOf(MigrationWorkspace workspace, string key) =>
        workspace.Records
            .Where(r => r.Value.Source.Key == key)
            .OrderByDescending(r => r.Value.Recorded.At)
            .Select(r => ((string, MigrationRecord)?)(r.Key, r.Value))
            .FirstOrDefault();

    private static MigrationWorkspace.Entry Entry(MigrationWorkspace workspace, string source) =>
        workspace.Find(source) ??
        throw new OwnerToolsRefusedException(OwnerToolsRefusedException.Kinds.NotFound, "migrationSourceGone",
            "The workspace no longer has this file: add it again.");

    /// <summary>Reads <paramref name="source"/> with the reader named here rather than by the guess.</summary>
    public MigrationAssessment ReadMigrationAs(MigrationWorkspace workspace, string source, string importer)
    {
        if (!_importers.Importers.Any(known => known.Id == importer))
            throw new OwnerToolsRefusedException(OwnerToolsRefusedException.Kinds.Invalid, "importerUnknown",
                $"Create has no reader called '{importer}'.");
        // Put by the entry's key, which the answer is read back with, rather
        // than by the path as it was written here.
        workspace.Readers[Entry(workspace, source).Key] = importer;
        // The reader now stored changes the stamp, so this assesses afresh rather than returning
        // the cached answer.
        return AssessMigration(workspace, source);
    }

    /// <summary>
    /// What has been said about <paramref name="source"/>, said once and said
    /// again from memory until the file or the question about it changes.
    /// </summary>
    public MigrationAssessment AssessMigration(MigrationWorkspace workspace, string source)
    {
        var entry = Entry(workspace, source);
        var id = ProposedIdOf(workspace, entry);
        var stamp = StampOf(workspace, entry, id);
        // The cached answer is reused only while everything in the stamp is unchanged. Source is
        // set to the path as asked this time, since one entry can be found by more than one path
        // string.
        if (entry.Assessed is { } seen && seen.Stamp == stamp)
            return seen.Assessment with { Source = source };

        var assessment = Assess(workspace, entry, source, id);
        entry.Assessed = (stamp, assessment);
        return assessment;
    }

    /// <summary>Everything the answer rests on, for comparing one asking with the next.</summary>
    private string StampOf(MigrationWorkspace workspace, MigrationWorkspace.Entry entry, string id) =>
        string.Join('|', id,
            workspace.Readers.GetValueOrDefault(entry.Key),
            RecordOf(workspace, entry.Key)?.Item2.Importer,
            File.GetLastWriteTimeUtc(DraftPath(id, DraftForm)).Ticks,
            File.GetLastWriteTimeUtc(DraftPath(id, DraftWordTemplate)).Ticks,
            LatestVersion(id)?.Version,
            _systems.DraftingAidsPath is { } aidsPath ? File.GetLastWriteTimeUtc(aidsPath).Ticks : 0,
            workspace.Entries.Count);

    /// <summary>What the picked file would become called, if offered now.</summary>
    private string ProposedIdOf(MigrationWorkspace workspace, MigrationWorkspace.Entry entry)
    {
        // Against what this workspace is about to offer as well as what is
        // already there: a second file by the same name is not told the
        // first's name is free.
        var taken = TakenIds();
        taken.UnionWith(workspace.Records.Keys);
        // A file already recorded keeps the id it was recorded under.
        return RecordOf(workspace, entry.Key)?.Item1 ??
            ProposeId(Path.GetFileNameWithoutExtension(entry.Name), taken, false);
    }
}
