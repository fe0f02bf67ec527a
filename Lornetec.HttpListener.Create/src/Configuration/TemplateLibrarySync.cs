using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Text.Json;
using System.Xml.Linq;

using log4net;

using Lornetec.HttpListener.Create.Models;
using Lornetec.HttpListener.Create.Services;

namespace Lornetec.HttpListener.Create.Configuration;

/// <summary>The one-way copy from a cloud shared drive (a <see cref="ILibrarySource" />) into this computer's template library. The
/// cloud library is the store that is drawn on; what the app composes from is a copy: the app never pushes, cannot delete from the
/// library, and never asks it anything at compose time.</summary>
/// <remarks>A template the library no longer lists is withdrawn here by setting its <see cref="TemplateCurrent.Status" /> to
/// <c>withdrawn</c>. Nothing is touched in a folder the sync did not install.</remarks>
public sealed class TemplateLibrarySync
{
    /// <summary>The <c>Status</c> that stops a template being offered.</summary>
    public const string Withdrawn = "withdrawn";

    private static readonly log4net.ILog Log = LogManager.GetLogger(typeof(TemplateLibrarySync));

    /// <summary>
    /// This is a copy of the shared options, so matching property names without regard to case
    /// changes nothing elsewhere.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(CreateJson.Options) { PropertyNameCaseInsensitive = true };

    /// <summary>How long a request may hold the sync's journal before it is answered that the library is busy.</summary>
    private static readonly TimeSpan ClaimWait = TimeSpan.FromSeconds(30);

    /// <summary>How long a pass waits to hold the sync's journal.</summary>
    public static readonly TimeSpan PassWait = TimeSpan.FromMinutes(30);

    /// <summary>How long after an install a version's missing thumbnails are still looked for.</summary>
    public static readonly TimeSpan LateThumbnailWindow = TimeSpan.FromHours(6);

    private const int JournalReadAttempts = 20;
    public const int DefaultParallelism = 4;

    private readonly ILibrarySource _source;
    private readonly string _root;
    private readonly string _journalPath;
    private readonly IReadOnlyDictionary<string, string> _libraryFiles;
    private readonly int _parallelism;
    private readonly string? _firmSettingsPath;

    /// <param name="firmSettingsPath">The file the firm's settings are copied to, or <c>null</c> to copy nothing (for when a
    /// host has no settings to keep).</param>
    public TemplateLibrarySync(
        ILibrarySource source,
        string root,
        string journalPath,
        IReadOnlyDictionary<string, string>? libraryFiles = null,
        int parallelism = DefaultParallelism,
        string? firmSettingsPath = null)
    {
        _firmSettingsPath = firmSettingsPath;
        _source = source;
        _root = root;
        _journalPath = journalPath;
        _libraryFiles = libraryFiles ?? new Dictionary<string, string>();
        // Parallel.ForEachAsync rejects 0, so anything below 1 runs one item at a time.
        _parallelism = Math.Max(1, parallelism);
    }

    /// <summary>Declares that every one of these <paramref name="templateIds" /> was put on this computer from the library, so a
    /// later sync owns them — counts them installed and withdraws them when their library folder goes. A template an administrator
    /// places by hand is never claimed, so the sync can never withdraw one it did not install.</summary>
    public static void Claim(string journalPath, IEnumerable<string> templateIds)
    {
        using (StoreLock.Hold(journalPath, ClaimWait))
        {
            Journal journal = ReadJournal(journalPath);

            // Ids already in the journal are not added twice.
            journal.Installed.AddRange(templateIds.Where(id => !journal.Installed.Contains(id)));

            AtomicFile.WriteAllText(journalPath, JsonSerializer.Serialize(journal, Json));
        }
    }

    /// <summary>Whether <paramref name="templateId" /> is one the library has installed on this computer (<see cref="Claim" />
    /// has been called with it).</summary>
    public static bool IsClaimed(string journalPath, string templateId)
        => ReadJournal(journalPath).Installed.Contains(templateId);

    /// <summary>The <c>current.json</c> of an installed template folder, or <c>null</c> when the folder or the pointer is missing or
    /// unreadable.</summary>
    public static TemplateCurrent? CurrentOf(string templateFolder)
        => ReadCurrent(Path.Combine(templateFolder, "current.json"));

    /// <summary>Runs one pass while holding the sync's journal.</summary>
    public async Task<LibrarySyncResult> SyncAsync(CancellationToken cancellationToken = default)
    {
        using StoreLock? held = await StoreLock.HoldAsync(_journalPath, PassWait, cancellationToken).ConfigureAwait(false);

        return await SyncHeldAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>The firm's settings, from the library while it is up: its current version is copied whenever it changes and the
    /// last one is kept when it cannot be read, so a compose never waits on the library and keeps working while it is away.</summary>
    private async Task SyncFirmSettingsAsync(LibraryItem? folder, string local, List<string> problems, CancellationToken cancellationToken)
    {
        if (folder is null)
        {
            // the library has no firm settings: none are kept here either
            if (File.Exists(local))
            {
                File.Delete(local);
            }

            return;
        }

        try
        {
            IReadOnlyList<LibraryItem> children = await _source.ChildrenAsync(folder.Id, cancellationToken).ConfigureAwait(false);
            LibraryItem currentPointer = children.FirstOrDefault(item => !item.IsFolder && item.Name == "current.json")
                ?? throw new InvalidDataException("it has no current.json");
            int current = FirmSettings.ParseCurrent(await ReadAllAsync(currentPointer, cancellationToken).ConfigureAwait(false))
                ?? throw new InvalidDataException("its current.json names no version");

            // already the version it now has → nothing to copy
            if (FirmSettings.Read(local)?.Version == current)
            {
                // A local file that gives no version compares as null, so it is copied afresh.
                return;
            }

            // the versions inside, by their number
            LibraryItem versions = children.FirstOrDefault(item => item.IsFolder && item.Name == "versions")
                ?? throw new InvalidDataException("it has no versions");
            LibraryItem version = (await _source.ChildrenAsync(versions.Id, cancellationToken).ConfigureAwait(false))
                    .FirstOrDefault(item => item.IsFolder && item.Name == current.ToString(CultureInfo.InvariantCulture))
                ?? throw new InvalidDataException($"version {current} is not there yet");

            LibraryItem settingsFile = (await _source.ChildrenAsync(version.Id, cancellationToken).ConfigureAwait(false))
                    .FirstOrDefault(item => !item.IsFolder && item.Name == "firm.json")
                ?? throw new InvalidDataException($"version {current} has no firm.json");

            string text = await ReadAllAsync(settingsFile, cancellationToken).ConfigureAwait(false);

            // what comes down is settings this app can make a document from, and the one the pointer named
            FirmSettingsDocument? parsed = FirmSettings.Parse(text);
            // A file naming a version other than the pointer's is refused, since the check above
            // compares the local copy's own version with the pointer.
            if (parsed is null || parsed.Version != current)
            {
                throw new InvalidDataException($"version {current} cannot be used");
            }

            Directory.CreateDirectory(Path.GetDirectoryName(local)!);
            // This is written only after every check passes, so any throw above leaves the
            // settings this computer had.
            AtomicFile.WriteAllText(local, text);
        }
        catch (Exception ex) when (ex is IOException or HttpRequestException or UnauthorizedAccessException or InvalidDataException)
        {
            problems.Add("The firm's settings did not sync: " + ex.Message + ". The ones this computer had stay in use.");
        }
    }

    private async Task<LibrarySyncResult> SyncHeldAsync(CancellationToken cancellationToken)
    {
        IReadOnlyList<LibraryItem> top = await _source.ChildrenAsync(null, cancellationToken).ConfigureAwait(false);
        // The underscore folders are not templates: the firm settings are synced on their own, and
        // the others are never copied.
        List<LibraryItem> templates = top.Where(item =>
            item.IsFolder && item.Name != "_firm-settings" && item.Name != "_proposals" && item.Name != "_drafts").ToList();
        // The journal is read while its lock is held, the same lock Claim takes.
        Journal journal = ReadJournal(_journalPath);
        List<string> problems = [];

        // the firm's settings, kept here with the library's templates: the compose reads them from disk and cannot wait on the library
        if (_firmSettingsPath is not null)
        {
            await SyncFirmSettingsAsync(top.FirstOrDefault(item => item.IsFolder && item.Name == "_firm-settings"), _firmSettingsPath, problems, cancellationToken).ConfigureAwait(false);
        }

        // the library says what it is; that goes down as well. When the source is now a different library that says nothing about
        // itself, the identity copied from the old one no longer applies and is removed.
        LibraryItem? idFile = top.FirstOrDefault(item => !item.IsFolder && item.Name == "library.json");
        string? adopted = journal.Library;
        // This runs only once a library has been recorded, so on a first pass a library.json
        // already here is left.
        if (adopted is not null && adopted != _source.Description && idFile is null)
        {
            string stale = Path.Combine(_root, "library.json");
            if (File.Exists(stale))
            {
                File.Delete(stale);
                problems.Add($"The library is now {_source.Description}, which is not set up; the identity of {adopted} no longer applies.");
            }
        }

        // the journal records which library the copy is now drawn from
        if (journal.Library != _source.Description)
        {
            // This is recorded after the check above, which needs the value from the previous
            // pass.
            journal.Library = _source.Description;
            WriteJournal(journal);
        }

        if (idFile is not null)
        {
            LibraryIdentity? identity = LibraryIdentity.Parse(await ReadAllAsync(idFile, cancellationToken).ConfigureAwait(false));
            // An identity that cannot be parsed leaves the previous library.json in place.
            if (identity is not null)
            {
                Directory.CreateDirectory(_root);
                AtomicFile.WriteAllText(Path.Combine(_root, "library.json"), identity.ToJson());
            }
            else
            {
                problems.Add("The library's library.json names no library; the copy keeps the identity it had.");
            }
        }

        // the other top-level files this host keeps a copy of, brought along with the templates and overwritten each pass
        foreach (LibraryItem file in top.Where(item => !item.IsFolder))
        {
            // Only top-level files named in the configured map are copied, to the path it gives.
            // With an empty map nothing is.
            if (!_libraryFiles.TryGetValue(file.Name, out string? local))
            {
                continue;
            }

            try
            {
                // 268_435_456 bytes is 256 MiB (256 × 1024 × 1024), the cap for each copied file
                // and thumbnail. The whole file is buffered before the write, so a download that
                // fails midway writes nothing.
                await using Stream content = await _source.OpenAsync(file, cancellationToken).ConfigureAwait(false);
                using MemoryStream buffer = await SizeLimits.BufferAsync(content, 268_435_456L, $"The library's {file.Name}", cancellationToken).ConfigureAwait(false);

                Directory.CreateDirectory(Path.GetDirectoryName(local)!);
                AtomicFile.WriteAllBytes(local, buffer.ToArray());
            }
            catch (Exception ex) when (ex is IOException or HttpRequestException or UnauthorizedAccessException)
            {
                problems.Add($"The library's {file.Name} did not sync: " + ex.Message);
            }
        }

        // Each template folder is checked against the journal first; then its pointer is read, its current version installed and
        // its pointer written, and last its older versions are installed, newest first across all the templates.
        List<TemplatePass> passes = [];
        foreach (LibraryItem folder in templates)
        {
            string name = folder.Name;

            // a library folder that is not a template id is skipped rather than made anything of
            if (!TemplateId.IsValid(name))
            {
                problems.Add($"'{name}' is not a template id (lower-case letters, digits and hyphens); not synced.");
                continue;
            }

            string local = Path.Combine(_root, name);

            // a template already on this computer that the journal never claimed was put there by hand: the sync must not adopt it
            // and then be able to withdraw it when its library folder one day goes
            if (Directory.Exists(local) && !journal.Installed.Contains(name))
            {
                problems.Add($"'{name}' is on this computer already and was not installed by the sync; left as it is.");
                continue;
            }

            // Past the check above, the local folder is either absent or already in the journal,
            // so Claimed is true only for a template first taken on in this pass.
            bool claimed = !journal.Installed.Contains(name);
            if (claimed)
            {
                journal.Installed.Add(name);
            }

            passes.Add(new TemplatePass(folder, local, claimed));
        }

        // the templates claimed in this pass are recorded before anything is copied
        if (passes.Any(pass => pass.Claimed))
        {
            // This write comes before anything is copied, so a template folder left by a pass that
            // stops midway is still listed as installed. Without it, the next pass would find the
            // folder unclaimed, take it for one placed by hand, and never update or withdraw it.
            WriteJournal(journal);
        }

        // the matches recorded before are what a library is expected to match again until its pointer moves
        Dictionary<string, string> matched = new(journal.Current);

        // Each pointer is compared with the stamps recorded by earlier passes, copied before this
        // pass changes the journal.
        await ForEachAsync(passes, (pass, token) => ReadPointerAsync(pass, matched.GetValueOrDefault(pass.Id), token), cancellationToken).ConfigureAwait(false);

        int installed = 0;
        int pointersChanged = 0;

        // the current version of every template that changed, then its pointer
        await ForEachAsync(passes.Where(pass => pass is { Failed: false, UpToDate: false, Unpublished: false }),
            async (pass, token) =>
            {
                LibraryItem? currentVersion = pass.CurrentVersion;
                // This is null when the version the pointer names is already here, as when the
                // pointer moves back to an older version; then only the pointer is written. If the
                // install throws, the pointer write below is skipped and the template is marked
                // failed.
                if (currentVersion is not null)
                {
                    await InstallVersionAsync(currentVersion, VersionPath(pass, currentVersion), token).ConfigureAwait(false);
                    Interlocked.Increment(ref installed);
                }

                // the pointer goes last: if a version above failed, the copy stays on one that arrived complete (or on the template
                // that is already there), and the next pass finishes the job and takes it over
                if (WriteIfChanged(Path.Combine(pass.Local, "current.json"),
                    JsonSerializer.Serialize(pass.Current, Json)))
                {
                    Interlocked.Increment(ref pointersChanged);
                }
            }, cancellationToken).ConfigureAwait(false);

        // then the older versions, newest first across the templates; a failure is kept on the template it belongs to
        await ForEachAsync(passes.Where(pass => pass is { Failed: false, UpToDate: false, Unpublished: false })
                .SelectMany(pass => pass.Older.Select(version => (Template: pass, Version: version)))
                .OrderByDescending(item => int.Parse(item.Version.Name, NumberStyles.None, CultureInfo.InvariantCulture)),
            async (item, token) =>
            {
                // This is checked as each item starts: versions of this template not yet started
                // are skipped once one fails, while those already running finish. The names parsed
                // for the ordering above were already accepted by ReadPointerAsync with the same
                // number style, so that parse does not throw.
                if (item.Template.Failed)
                {
                    return; // an older version does not matter once this template has failed
                }

                await InstallVersionAsync(item.Version, VersionPath(item.Template, item.Version), token).ConfigureAwait(false);
                Interlocked.Increment(ref installed);
            }, item => item.Template, cancellationToken).ConfigureAwait(false);

        // every failure is kept for the caller, and the records kept in step with what can be vouched for: this pass's pointer where it was written
        bool journalChanged = false;
        foreach (TemplatePass pass in passes)
        {
            // An unpublished template reaches here with no problem and nothing installed, so a
            // claim made for it in this pass is let go below. Staging an install creates the
            // template's folder, so a claimed template whose version failed to copy keeps its
            // folder and its claim.
            if (pass.Problem is not null || pass.Unpublished)
            {
                if (pass.Problem is not null)
                {
                    problems.Add($"'{pass.Id}' did not sync: " + pass.Problem);
                }

                // a failed or unpublished template keeps the stamp matched before, so the next pass looks at it again
                if (pass.Claimed && !Directory.Exists(pass.Local))
                {
                    // claimed in this pass but nothing arrived: the claim is let go
                    journalChanged |= journal.Installed.Remove(pass.Id);
                }

                continue;
            }

            // A null stamp can never mark a template up to date, so any stamp kept for it is
            // dropped; Remove reports whether there was one. An up-to-date template compares equal
            // and leaves the journal unwritten.
            if (pass.Stamp is null ? journal.Current.Remove(pass.Id) : journal.Current.GetValueOrDefault(pass.Id) != pass.Stamp)
            {
                if (pass.Stamp is not null)
                {
                    journal.Current[pass.Id] = pass.Stamp;
                }

                journalChanged = true;
            }
        }

        if (journalChanged)
        {
            WriteJournal(journal);
        }

        // Anything the sync installed that the library no longer lists is withdrawn — but where the library lists nothing at all,
        // that is read as a listing that was not understood, and nothing is withdrawn for it.
        HashSet<string> listed = templates.Select(folder => folder.Name).ToHashSet(StringComparer.Ordinal);
        int withdrawn = 0;
        // Journal entries that are not template ids are left out and never withdrawn.
        List<string> gone = listed.Count == 0 ? [] : journal.Installed.Where(id => !listed.Contains(id) && TemplateId.IsValid(id)).ToList();

        if (listed.Count == 0 && journal.Installed.Count > 0)
        {
            problems.Add($"{_source.Description} lists no templates, so none was withdrawn; the templates on this computer stay offered. Retire templates one at a time in the template library.");
        }

        foreach (string id in gone)
        {
            string pointer = Path.Combine(_root, id, "current.json");
            // A missing or unreadable pointer leaves nothing to mark, and one already withdrawn is
            // not counted again. Either way the recorded stamp goes. The id stays in Installed, so
            // if its library folder returns, the template is updated rather than taken for one
            // placed by hand.
            TemplateCurrent? current = ReadCurrent(pointer);

            if (current is not null && current.Status != Withdrawn)
            {
                AtomicFile.WriteAllText(pointer, JsonSerializer.Serialize(
                    new TemplateCurrent { Version = current.Version, Status = Withdrawn, SupersededBy = current.SupersededBy }, Json));
                withdrawn++;
            }

            if (journal.Current.Remove(id))
            {
                WriteJournal(journal);
            }
        }

        foreach (string problem in problems)
        {
            // every problem is surfaced once, where the caller and the log can tell that something was not right with the library
            Log.Warn(problem);
        }

        Log.Info($"Template library synced from {_source.Description}: {installed} version(s) installed, {withdrawn} withdrawn");

        return new LibrarySyncResult(installed, withdrawn, problems, pointersChanged);
    }

    /// <summary>Reads one template folder's pointer and finds which of its versions still have to be installed.</summary>
    private async Task ReadPointerAsync(TemplatePass pass, string? matched, CancellationToken cancellationToken)
    {
        IReadOnlyList<LibraryItem> children = await _source.ChildrenAsync(pass.Folder.Id, cancellationToken).ConfigureAwait(false);
        LibraryItem? pointer = children.FirstOrDefault(item => !item.IsFolder && item.Name == "current.json");

        // a template folder the library is in the middle of publishing is not a template it has: none of its files have to be there yet
        if (pointer is null && children.Any(item => item.IsFolder && item.Name is "submissions" or "tests" or "migration"))
        {
            pass.Unpublished = true;
            return;
        }

        if (pointer is null)
        {
            // A folder with neither a pointer nor a publishing folder fails this template only.
            throw new InvalidDataException("it has no current.json");
        }

        pass.Stamp = pointer.Stamp;

        // the pointer unchanged from the version already here; only thumbnails that arrived after it was installed may come down
        if (pointer.Stamp is not null && pointer.Stamp == matched
            && ReadCurrent(Path.Combine(pass.Local, "current.json")) is { } here
            && here.Status != Withdrawn && Directory.Exists(Path.Combine(pass.Local, "versions", here.Version.ToString(CultureInfo.InvariantCulture))))
        {
            // Up to date needs a stamp that is not null and equals the one last recorded, plus a
            // readable local pointer that is not withdrawn and whose version folder exists. A
            // withdrawn copy whose folder is listed again is therefore read afresh.
            pass.UpToDate = true;
            await LateThumbnailsAsync(pass, children, here.Version, cancellationToken).ConfigureAwait(false);

            return;
        }

        string pointerText = await ReadAllAsync(pointer, cancellationToken).ConfigureAwait(false);
        TemplateCurrent current = JsonSerializer.Deserialize<TemplateCurrent>(pointerText, Json)
            ?? throw new InvalidDataException("its current.json is empty");
        pass.Current = current;

        // the versions that still have to come down, the current one apart from the older ones
        LibraryItem? versions = children.FirstOrDefault(item => item.IsFolder && item.Name == "versions");
        if (versions is not null)
        {
            // This is the version the local pointer names, or 0 with no readable pointer. For
            // example, with a local pointer at 3 and the library's at 5, folders 1 to 3 already
            // here are kept. Folders 4 or 5 left by a pass whose pointer was never written are
            // deleted and fetched again.
            int localVersion = ReadCurrent(Path.Combine(pass.Local, "current.json"))?.Version ?? 0;
            foreach (LibraryItem version in await _source.ChildrenAsync(versions.Id, cancellationToken).ConfigureAwait(false))
            {
                // NumberStyles.None accepts digits only, with no sign or spaces, so "-1" is
                // skipped and "007" is read as 7, which VersionPath then names "7". Versions above
                // the library's current one are not in use yet and are left for a later pass.
                if (!version.IsFolder || !int.TryParse(version.Name, NumberStyles.None, CultureInfo.InvariantCulture, out int number) || number > current.Version)
                {
                    continue;
                }

                // A version already here up to the one in use is kept as it is, as a published version never changes; one above it
                // came down for a pointer that was never written, and is fetched afresh.
                if (Directory.Exists(VersionPath(pass, version)))
                {
                    if (number <= localVersion)
                    {
                        continue;
                    }
                    Directory.Delete(VersionPath(pass, version), true);
                }

                if (number == current.Version)
                {
                    pass.CurrentVersion = version;
                }
                else
                {
                    pass.Older.Add(version);
                }
            }
        }

        // a current version that is not to be installed must already be here; its thumbnails may still come
        if (pass.CurrentVersion is null && !Directory.Exists(Path.Combine(pass.Local, "versions", current.Version.ToString(CultureInfo.InvariantCulture))))
        {
            // This is reached when the library has no folder for the version the pointer names and
            // no copy is here either. The pointer is not written and the template fails.
            throw new InvalidDataException($"its current version {current.Version} is not in the library");
        }

        if (pass.CurrentVersion is null)
        {
            await LateThumbnailsAsync(pass, children, current.Version, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>Brings down the current version's thumbnails when the version was installed before they arrived.</summary>
    private async Task LateThumbnailsAsync(TemplatePass pass, IReadOnlyList<LibraryItem> children, int version, CancellationToken cancellationToken)
    {
        string local = Path.Combine(pass.Local, "versions", version.ToString(CultureInfo.InvariantCulture));
        // Thumbnails are looked for only until thumbnail.png exists or six hours after the version
        // folder was made. thumbnail-small.png is written before thumbnail.png, so a copy cut
        // short between them is tried again.
        if (File.Exists(Path.Combine(local, "thumbnail.png")) || DateTime.UtcNow - Directory.GetCreationTimeUtc(local) > LateThumbnailWindow)
        {
            return;
        }

        try
        {
            LibraryItem? versions = children.FirstOrDefault(item => item.IsFolder && item.Name == "versions");
            if (versions is null)
            {
                return;
            }

            LibraryItem? versionFolder = (await _source.ChildrenAsync(versions.Id, cancellationToken).ConfigureAwait(false)).FirstOrDefault(item =>
                item.IsFolder && int.TryParse(item.Name, NumberStyles.None, CultureInfo.InvariantCulture, out int number) && number == version);
            if (versionFolder is null)
            {
                return;
            }

            IReadOnlyList<LibraryItem> files = await _source.ChildrenAsync(versionFolder.Id, cancellationToken).ConfigureAwait(false);
            LibraryItem? small = files.FirstOrDefault(item => !item.IsFolder && item.Name == "thumbnail-small.png");
            LibraryItem? large = files.FirstOrDefault(item => !item.IsFolder && item.Name == "thumbnail.png");
            // Both thumbnails must be there; one alone is left for a later pass.
            if (small is null || large is null)
            {
                return;
            }

            foreach (LibraryItem thumbnail in new[] { small, large })
            {
                await using Stream content = await _source.OpenAsync(thumbnail, cancellationToken).ConfigureAwait(false);
                using MemoryStream buffer = await SizeLimits.BufferAsync(content, 268_435_456L, $"Its {thumbnail.Name}", cancellationToken).ConfigureAwait(false);
                AtomicFile.WriteAllBytes(Path.Combine(local, thumbnail.Name), buffer.ToArray());
            }

            Log.Info($"Thumbnails of '{pass.Id}' version {version} arrived after it and were copied");
        }
        catch (Exception ex) when (ex is IOException or HttpRequestException or UnauthorizedAccessException)
        {
            // A thumbnail failure is only logged and never fails the template.
            Log.Warn($"Thumbnails of '{pass.Id}' version {version} did not sync: {ex.Message}");
        }
    }

    /// <summary>The folder this computer keeps a version in, named by its number written plainly.</summary>
    private static string VersionPath(TemplatePass pass, LibraryItem version)
        => Path.Combine(pass.Local, "versions", int.Parse(version.Name, NumberStyles.None, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture));

    /// <summary>
    /// Each pass is its own template for failures.
    /// </summary>
    private Task ForEachAsync(IEnumerable<TemplatePass> passes, Func<TemplatePass, CancellationToken, Task> body, CancellationToken cancellationToken)
        => ForEachAsync(passes, body, pass => pass, cancellationToken);

    /// <summary>Runs <paramref name="body" /> for every item, keeping a failure on the <paramref name="template" /> it is of for the
    /// pass's own report.</summary>
    private Task ForEachAsync<T>(IEnumerable<T> items, Func<T, CancellationToken, Task> body, Func<T, TemplatePass> template, CancellationToken cancellationToken)
        => Parallel.ForEachAsync(items,
            new ParallelOptions { MaxDegreeOfParallelism = _parallelism, CancellationToken = cancellationToken },
            async (item, token) =>
            {
                try
                {
                    await body(item, token).ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is IOException or JsonException or InvalidDataException or HttpRequestException or UnauthorizedAccessException)
                {
                    // Only these exception types become the template's problem. Any other,
                    // cancellation included, ends the whole run.
                    template(item).Fail(ex.Message);
                }
            });

    /// <summary>Writes <paramref name="text" /> only where it would change the file, so a pass that finds nothing new leaves every copy alone.</summary>
    private static bool WriteIfChanged(string path, string text)
    {
        try
        {
            if (File.Exists(path) && AtomicFile.ReadAllText(path) == text)
            {
                return false;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // an unreadable copy here is simply written afresh below
        }

        AtomicFile.WriteAllText(path, text);

        return true;
    }

    /// <summary>Copies a version's template, body file and PNG thumbnails into <paramref name="target" /> by way of a staged folder
    /// that is moved into place only once every file is in it, so a half-copied version is never left behind.</summary>
    private async Task InstallVersionAsync(LibraryItem version, string target, CancellationToken cancellationToken)
    {
        // The staged folder sits beside the target, so the move below stays within one folder, and
        // the random part keeps two tries at the same version apart.
        string staged = Path.Combine(Path.GetDirectoryName(target)!, $".{version.Name}.{Guid.NewGuid():N}.partial");
        // This also creates the template's folder and its versions folder, which stay if the
        // install fails.
        Directory.CreateDirectory(staged);

        try
        {
            IReadOnlyList<LibraryItem> files = await _source.ChildrenAsync(version.Id, cancellationToken).ConfigureAwait(false);
            foreach (LibraryItem file in files.Where(item => !item.IsFolder))
            {
                if (file.Name is not ("template.json" or "template.docx" or "thumbnail.png" or "thumbnail-small.png"))
                {
                    continue;
                }

                Stream content = await _source.OpenAsync(file, cancellationToken).ConfigureAwait(false);
                await using (content.ConfigureAwait(false))
                {
                    FileStream output = File.Create(Path.Combine(staged, file.Name));
                    await using (output.ConfigureAwait(false))
                    {
                        await SizeLimits.CopyAsync(content, output, 268_435_456L, $"Its {file.Name}", cancellationToken).ConfigureAwait(false);
                    }
                }
            }

            // a move, not a merge: the copy is either a whole version or not there at all
            try
            {
                Directory.Move(staged, target);
            }
            catch (IOException) when (Directory.Exists(target))
            {
                // another pass put the version in place first; it is the same published version
            }
        }
        finally
        {
            // what did not get into place is removed, so it is not in the way of the next try
            if (Directory.Exists(staged))
            {
                Directory.Delete(staged, true);
            }
        }
    }

    private async Task<string> ReadAllAsync(LibraryItem file, CancellationToken cancellationToken)
    {
        // 33_554_432 bytes is 32 MiB, the cap for pointers, identity and settings, which are read
        // whole as text.
        Stream content = await _source.OpenAsync(file, cancellationToken).ConfigureAwait(false);
        await using (content.ConfigureAwait(false))
        {
            using MemoryStream buffer = await SizeLimits.BufferAsync(content, 33_554_432L, $"Its {file.Name}", cancellationToken).ConfigureAwait(false);
            using StreamReader reader = new(buffer);

            return await reader.ReadToEndAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    private static Journal ReadJournal(string path)
    {
        for (int attempt = 1; ; attempt++)
        {
            try
            {
                // A missing file or a JSON null gives an empty journal.
                Journal? journal = File.Exists(path) ? JsonSerializer.Deserialize<Journal>(AtomicFile.ReadAllText(path), Json) : null;

                return journal is not null ? journal : new Journal();
            }
            catch (JsonException ex)
            {
                // With an empty journal, template folders already on this computer count as placed
                // by hand and are left alone by later passes.
                Log.Warn("The library sync journal '" + path + "' could not be read; the sync owns nothing until it installs again.", ex);

                return new Journal();
            }
            catch (IOException) when (attempt < JournalReadAttempts)
            {
                // A file in use is retried with waits of 10, 20, … 190 ms, about 1.9 s in all. The
                // 20th IOException goes to the caller.
                Thread.Sleep(10 * attempt);
            }
        }
    }

    private void WriteJournal(Journal journal) => AtomicFile.WriteAllText(_journalPath, JsonSerializer.Serialize(journal, Json));

    private static TemplateCurrent? ReadCurrent(string path)
    {
        try
        {
            return File.Exists(path) ? JsonSerializer.Deserialize<TemplateCurrent>(AtomicFile.ReadAllText(path), Json) : null;
        }
        catch (Exception ex) when (ex is JsonException or IOException)
        {
            return null;
        }
    }

    /// <summary>One template folder entered into this one pass: its pointer, what it was matched against, and what is being installed.</summary>
    /// <remarks>Filled in from several tasks at once; <see cref="Fail" /> keeps the first problem only.</remarks>
    private sealed class TemplatePass
    {
        /// <summary>
        /// Only Fail takes this lock, and the first problem kept wins.
        /// </summary>
        private readonly Lock _lock = new();

        public TemplatePass(LibraryItem folder, string local, bool claimed)
        {
            Folder = folder;
            Local = local;
            Claimed = claimed;
        }

        public LibraryItem Folder { get; }
        public string Id => Folder.Name;
        public string Local { get; }
        public bool Claimed { get; }
        public TemplateCurrent? Current { get; set; }
        public string? Stamp { get; set; }
        public bool UpToDate { get; set; }
        public bool Unpublished { get; set; }
        public LibraryItem? CurrentVersion { get; set; }
        public List<LibraryItem> Older { get; } = [];
        public string? Problem { get; private set; }
        public bool Failed => Problem is not null;

        public void Fail(string problem)
        {
            lock (_lock)
            {
                Problem ??= problem;
            }
        }
    }

    /// <summary>Which library the copy was drawn from, and what it then put on this computer.</summary>
    private sealed class Journal
    {
        /// <summary>What <see cref="ILibrarySource.Description" /> said at the last pass.</summary>
        public string? Library { get; set; }
        /// <summary>
        /// These are the template ids the sync owns, and only these are ever withdrawn.
        /// </summary>
        public List<string> Installed { get; init; } = [];
        /// <summary>
        /// This maps each template id to the stamp of the library pointer last matched.
        /// </summary>
        public Dictionary<string, string> Current { get; init; } = [];
    }
}
