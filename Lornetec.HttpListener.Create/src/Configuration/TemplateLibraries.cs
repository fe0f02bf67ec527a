using System.IO;
using Lornetec.HttpListener.Create.Extensibility;
using Lornetec.HttpListener.Create.Launch;
using Lornetec.Licensing;
using log4net;

namespace Lornetec.HttpListener.Create.Configuration;

/// <summary>The firm's template libraries: the one in the settings (always <see cref="TemplateCatalogue.Primary"/>)
/// and every other one the firm lists on the shared library list, with a loaded copy, backends, firm-library sync
/// and connector per library.</summary>
/// <remarks>
///   <para>One reconcile at a time throughout, under a single lock, so the catalogue and the loaded libraries are
///   replaced together and never observed half-way.</para>
/// </remarks>
public sealed class TemplateLibraries : ILibraryWorkspaces, IDisposable
{
    static readonly ILog Log = LogManager.GetLogger(typeof(TemplateLibraries));

    /// <summary>
    /// Guards _others and the catalogue replacement together; _primary is readonly and is read
    /// without it.
    /// </summary>
    readonly Lock _lock = new();
    readonly Dictionary<string, Library> _others = new(StringComparer.Ordinal);
    readonly ICreateSettings _settings;
    readonly CreateDataFolder _data;
    readonly TemplateLibraryBackends _primaryBackends;
    readonly bool _background;
    readonly Library _primary;

    /// <summary>Loads the catalogue from the library list's current contents: the settings' library (always
    /// <see cref="TemplateCatalogue.Primary"/>) and the non-primary entries under
    /// <see cref="CreateDataFolder.Library(LibraryEntry)"/>, each read in the background unless
    /// <paramref name="background"/> is false.</summary>
    public TemplateLibraries(
        ICreateSettings settings,
        CreateDataFolder data,
        IEnumerable<ITemplateLibraryBackendFactory> factories,
        string authorsPath,
        string draftsRoot,
        bool background = true,
        TimeProvider? clock = null)
    {
        _settings = settings;
        _data = data;
        _background = background;
        var root = data.Primary;
        // Built first because every other library's backends are derived from these through For.
        _primaryBackends = new TemplateLibraryBackends(settings, factories, clock, root.Root);
        var templates = Read(root, library: null);
        var sync = new FirmLibrarySync(_primaryBackends, root.Templates, root.Journal, authorsPath);
        var entry = PrimaryEntry();
        // The primary connector calls Reconcile after each sync, so a sync can bring in libraries
        // the firm has newly listed.
        _primary = new Library(
            entry,
            templates,
            _primaryBackends,
            sync,
            new TemplateLibraryConnector(sync, templates, synced: Reconcile),
            draftsRoot);
        // Starts with only the primary member; Reconcile below adds the others, and if the list
        // cannot be read it stays primary-only.
        Catalogue = new TemplateCatalogue([new TemplateCatalogue.Member(entry, templates)]);
        Reconcile();
    }

    /// <summary><inheritdoc cref="TemplateCatalogue"/></summary>
    public TemplateCatalogue Catalogue { get; }

    /// <summary>The settings' library's backends, the <see cref="TemplateCatalogue.Primary"/> member's.</summary>
    public TemplateLibraryBackends Primary => _primaryBackends;

    /// <summary>The <see cref="TemplateCatalogue.Primary"/> member's templates.</summary>
    public TemplateLibraryFolder PrimaryTemplates => _primary.Templates;

    /// <summary>The <see cref="TemplateCatalogue.Primary"/> member's firm-library sync.</summary>
    public FirmLibrarySync PrimarySync => _primary.Sync;

    /// <summary>The <see cref="TemplateCatalogue.Primary"/> member's connector, under the primary id.</summary>
    public ICreateConnector PrimaryConnector => _primary.Connector;

    /// <summary>Every other library's connector, the order the firm lists them.</summary>
    public IReadOnlyList<ICreateConnector> OtherConnectors
    {
        get
        {
            using var _ = _lock.EnterScope();
            // Skip(1) because the first member is always the primary. Every other member's key is
            // in _others, since Reconcile fills both under this lock.
            return [.. Catalogue.Members.Skip(1).Select(member => _others[member.Key].Connector)];
        }
    }

    /// <summary>
    /// The literal "primary" always reaches the settings' library, even when the list gives it
    /// another key.
    /// </summary>
    bool IsPrimary(string key) => key == "primary" || key == Catalogue.Primary.Key;

    /// <inheritdoc/>
    public LibraryWorkspace? For(string key)
    {
        var library = IsPrimary(key) ? _primary : Other(key);
        return library is null
            ? null
            : new LibraryWorkspace(library.Backends,
                AfterPublish: cancellationToken => SyncAsync(library, cancellationToken),
                library.DraftsRoot);
    }

    Library? Other(string key)
    {
        using var _ = _lock.EnterScope();
        return _others.GetValueOrDefault(key);
    }

    /// <summary>Pulls one library's versions from its firm shelf and reloads what it offers.</summary>
    public Task SyncAsync(string key, CancellationToken cancellationToken)
    {
        var library = IsPrimary(key) ? _primary : Other(key);
        return library is null ? Task.CompletedTask : SyncAsync(library, cancellationToken);
    }

    static async Task SyncAsync(Library library, CancellationToken cancellationToken)
    {
        await library.Sync.SyncAsync(cancellationToken).ConfigureAwait(false);
        // Refresh runs only after the sync has finished. The token stops it only if cancellation
        // comes before it starts.
        await Task.Run(library.Templates.Refresh, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Reads the library list's current contents, replaces the catalogue with the firm's catalogue, and loads
    /// each other library's copy that is not loaded already. A library's copy is never removed; one no longer listed
    /// stays on disk and out of the catalogue.</summary>
    /// <remarks>
    ///   <para>The last good reading stays when the list cannot be read now: a single computer losing the shared
    ///   network would otherwise lose every library at once, and each computer already has the copies it needs.</para>
    /// </remarks>
    public void Reconcile()
    {
        IReadOnlyList<LibraryEntry> list;
        try
        {
            // Read before taking the lock, so a slow shared list does not block callers of For or
            // OtherConnectors. Other kinds of exception propagate, including out of the
            // constructor.
            list = LibraryList.Of(_settings);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            Log.Warn("Could not read which template libraries the firm lists; the ones in use stay.", exception);
            return;
        }

        using var _ = _lock.EnterScope();
        // A list with no primary entry falls back to the settings' library.
        var entries = list.FirstOrDefault(entry => entry.Primary) ?? PrimaryEntry();
        List<TemplateCatalogue.Member> kept =
            [new TemplateCatalogue.Member(entries, _primary.Templates)];

        foreach (var entry in list.Where(entry => !entry.Primary))
        {
            // An entry that compares unequal to the loaded one is rebuilt through Make, which
            // keeps its loaded templates.
            if (!_others.TryGetValue(entry.Key, out var previous) || previous.Entry != entry)
            {
                previous = Make(entry, was: previous);
                _others[entry.Key] = previous;
                Log.Info($"Template library '{entry.Key}' is {entry.Location}{
                    (entry.Connection is null ? string.Empty : ", through " + entry.Connection)}.");
            }
            kept.Add(new TemplateCatalogue.Member(entry, previous.Templates));
        }

        // ToList takes a snapshot first; removing from _others while enumerating its keys would
        // throw. The primary key in kept is never in _others.
        foreach (var key in _others.Keys.Except(kept.Select(member => member.Key)).ToList())
        {
            Log.Info(
                $"Template library '{key}' is no longer listed; its copy stays on this computer.");
            _others.Remove(key);
        }

        // Compares entries and the identity of the templates, so an unchanged reading leaves the
        // catalogue as it is.
        if (!Same(Catalogue.Members, kept))
        {
            Catalogue.Set(kept);
        }
    }

    static bool Same(IReadOnlyList<TemplateCatalogue.Member> one, List<TemplateCatalogue.Member> other) =>
        one.Count == other.Count && one.Zip(other)
            .All(pair => pair.First.Entry == pair.Second.Entry &&
                ReferenceEquals(pair.First.Templates, pair.Second.Templates));

    /// <summary>One library's templates, backends and firm-library sync off its shared copy, its connector capturing
    /// its own sync and templates folder and id. A library already loaded whose entry changed keeps its loaded
    /// templates but gets new backends, sync and connector.</summary>
    Library Make(LibraryEntry entry, Library? was)
    {
        var root = _data.Library(entry);
        // Reuses the loaded copy when only the entry changed, so its templates are not read again.
        var templates = was?.Templates ?? Read(root, entry.Key);
        var backends = _primaryBackends.For(entry, root.Root);
        var sync = new FirmLibrarySync(backends, root.Templates, root.Journal, authorsPath: null);
        var connector = new TemplateLibraryConnector(
            sync, templates, TemplateLibraryConnector.IdOf(entry.Key), entry.Name ?? entry.Key);
        // Other libraries' drafts go under their own root; only the primary uses the draftsRoot
        // given to the constructor.
        return new Library(entry, templates, backends, sync, connector, Path.Combine(root.Root, "drafts"));
    }

    /// <summary>One library's templates off its copy: read in the background unless these libraries were made to
    /// read in the foreground.</summary>
    TemplateLibraryFolder Read(LibraryFolder folder, string? library) => _background
        ? TemplateLibraryFolder.ReadInBackground(folder.Templates, folder.Checked, library)
        : new TemplateLibraryFolder(folder.Templates, folder.Checked, library);

    /// <summary>The library the settings name, under the primary key.</summary>
    LibraryEntry PrimaryEntry() => new("primary",
        _settings.Get("templateLibrary")?.Trim() ?? string.Empty,
        Name: null, Connection: null, Primary: true, Desktop: null);

    /// <inheritdoc/>
    public void Dispose()
    {
        // The primary is outside the lock because it is never replaced.
        _primary.Sync.Dispose();
        using var _ = _lock.EnterScope();
        foreach (var library in _others.Values)
        {
            library.Sync.Dispose();
        }
    }

    /// <summary>One library: where it lives, its loaded copy, its backends, its firm sync, its connector, its drawer.</summary>
    sealed record Library(
        LibraryEntry Entry,
        TemplateLibraryFolder Templates,
        TemplateLibraryBackends Backends,
        FirmLibrarySync Sync,
        TemplateLibraryConnector Connector,
        string DraftsRoot);
}
