/*
 * Reads a folder-per-template library into a snapshot that readers reach through one volatile
 * field, so lookups take no lock. Refresh builds a new snapshot under a lock, swaps it in, and
 * raises Changed once the lock is released; Reading is true while this runs. Read walks each
 * template's numbered version folders and keeps only the forms whose id and version match their
 * folders. It picks the version in use from current.json, or else the newest. An unreadable form
 * or pointer is skipped rather than failing the whole read.
 */
using System.Globalization;
using System.Text.Json;
using Lornetec.HttpListener.Create.Models;
using Lornetec.HttpListener.Create.Services;
using log4net;

namespace Lornetec.HttpListener.Create.Configuration;

/// <summary>
/// A template library's copy in a folder on this computer: one folder a template, holding <c>current.json</c> (the
/// version in use, or that it is retired) and <c>versions/&lt;n&gt;/</c> with each version's <c>template.json</c> and
/// <c>template.docx</c>. Read whole on construction and on each <see cref="Refresh"/>.
/// </summary>
public sealed class TemplateLibraryFolder : ITemplateLibrary
{
    private static readonly ILog Log = LogManager.GetLogger(typeof(TemplateLibraryFolder));

    private readonly string? _library;
    /// <summary>
    /// Lets only one Refresh build a snapshot at a time.
    /// </summary>
    private readonly Lock _reading = new();
    /// <summary>
    /// Replaced whole on each Refresh. It starts empty, so lookups made before the first read
    /// finish find nothing.
    /// </summary>
    private volatile Snapshot _read = Snapshot.Empty;
    private volatile bool _busy;

    /// <param name="root">The templates folder.</param>
    /// <param name="checkedPath">Where the check marks made against these templates are kept.</param>
    /// <param name="library">The library's key, stamped on each template; null for the primary library.</param>
    public TemplateLibraryFolder(string root, string checkedPath, string? library)
        : this(root, checkedPath, library, read: true)
    {
    }

    private TemplateLibraryFolder(string root, string checkedPath, string? library, bool read)
    {
        Root = root;
        _library = library;
        if (read)
        {
            Refresh();
        }
    }

    /// <summary>The same library, its first reading done on a background thread; <see cref="Reading"/> says when it is not done yet.</summary>
    public static TemplateLibraryFolder ReadInBackground(string root, string checkedPath, string? library)
    {
        // _busy is set here as well as in Refresh, so Reading is already true before the
        // background task reaches the lock.
        var folder = new TemplateLibraryFolder(root, checkedPath, library, read: false) { _busy = true };
        _ = Task.Run(folder.Refresh);
        return folder;
    }

    public string Root { get; }

    /// <summary>
    /// Lists only the templates with a version in use. Retired templates are absent here, yet
    /// Find(id, version) still returns their versions.
    /// </summary>
    public IReadOnlyList<string> Ids => _read.Current.Keys.ToList();

    public bool Reading => _busy;

    public LibraryIdentity? Identity => _read.Identity;

    public event Action? Changed;

    public Template? Find(string id) =>
        _read.Current.TryGetValue(id, out var version) ? Find(id, version) : null;

    public Template? Find(string id, int version) =>
        _read.Versions.TryGetValue(id, out var versions) && versions.TryGetValue(version, out var template) ? template : null;

    public IReadOnlyList<int> Versions(string id) =>
        _read.Versions.TryGetValue(id, out var versions) ? versions.Keys.Order().ToList() : [];

    public void Refresh()
    {
        lock (_reading)
        {
            _busy = true;
            try
            {
                _read = Read();
            }
            finally
            {
                // Clearing the flag in finally means an exception from Read still ends Reading,
                // and the previous snapshot stays in place.
                _busy = false;
            }
        }
        // Raised after the lock is released, so handlers do not run while holding it.
        Changed?.Invoke();
    }

    private Snapshot Read()
    {
        var current = new Dictionary<string, int>(StringComparer.Ordinal);
        var versions = new Dictionary<string, Dictionary<int, Template>>(StringComparer.Ordinal);
        if (!Directory.Exists(Root))
        {
            return Snapshot.Empty;
        }
        foreach (var folder in Directory.EnumerateDirectories(Root))
        {
            var id = Path.GetFileName(folder);
            var read = new Dictionary<int, Template>();
            var versionsFolder = Path.Combine(folder, "versions");
            if (Directory.Exists(versionsFolder))
            {
                foreach (var versionFolder in Directory.EnumerateDirectories(versionsFolder))
                {
                    // NumberStyles.None accepts digits only, so a folder named "+2" or " 2" is
                    // ignored. A form whose own id or version disagrees with its folders is
                    // dropped, so versions/3 holding a form that says version 2 is skipped.
                    if (int.TryParse(Path.GetFileName(versionFolder), NumberStyles.None, CultureInfo.InvariantCulture, out var number)
                        && Form(versionFolder) is { } template && template.Id == id && template.Version == number)
                    {
                        read[number] = template;
                    }
                }
            }
            // A template folder with no readable version gets neither versions nor a version in
            // use.
            if (read.Count == 0)
            {
                continue;
            }
            versions[id] = read;
            // A template with no pointer uses its newest version; a retired one has none in use.
            var pointer = Pointer(Path.Combine(folder, "current.json"));
            // A retired template keeps its versions for Find(id, version) but gets no version in
            // use.
            if (pointer?.Status == "retired")
            {
                continue;
            }
            // For example, with versions 1, 2 and 5, a current.json naming 2 gives 2; one naming
            // 4, or no pointer at all, gives 5.
            current[id] = pointer is { Version: var named } && read.ContainsKey(named) ? named : read.Keys.Max();
        }
        return new Snapshot(current, versions, LibraryIdentity.Read(Root));
    }

    private Template? Form(string folder)
    {
        var file = Path.Combine(folder, Template.FormFile);
        try
        {
            // Stamps each template with its own version folder and this library's key, which is
            // null for the primary library.
            return File.Exists(file)
                ? JsonSerializer.Deserialize<Template>(AtomicFile.ReadAllText(file), CreateJson.Options) is { } template
                    ? template with { Directory = folder, Library = _library! }
                    : null
                : null;
        }
        catch (Exception exception) when (exception is JsonException or IOException or UnauthorizedAccessException)
        {
            // Logged and skipped, so one bad form does not stop the rest of the library being
            // read.
            Log.Warn($"Could not read the template form {file}; it is left out.", exception);
            return null;
        }
    }

    private static TemplateCurrent? Pointer(string file)
    {
        try
        {
            return File.Exists(file) ? JsonSerializer.Deserialize<TemplateCurrent>(AtomicFile.ReadAllText(file), CreateJson.Options) : null;
        }
        catch (Exception exception) when (exception is JsonException or IOException or UnauthorizedAccessException)
        {
            // An unreadable pointer counts as none, so the newest version is used and the template
            // is not treated as retired.
            return null;
        }
    }

    private sealed record Snapshot(
        IReadOnlyDictionary<string, int> Current,
        IReadOnlyDictionary<string, Dictionary<int, Template>> Versions,
        LibraryIdentity? Identity)
    {
        public static readonly Snapshot Empty = new(new Dictionary<string, int>(), new Dictionary<string, Dictionary<int, Template>>(), null);
    }
}
