using log4net;

namespace Lornetec.HttpListener.Create.Extensibility;

/// <summary>
/// The plugins the host has loaded and the extensions they registered, in load order. A plugin registers only under
/// the extension points its manifest provides; one that breaks that, or fails while registering, is kept as not
/// loaded and nothing it registered is used.
/// </summary>
public sealed class PluginRegistry
{
    private static readonly ILog Log = LogManager.GetLogger(typeof(PluginRegistry));

    private readonly Lock _lock = new();
    private readonly List<InstalledPlugin> _installed = [];
    private readonly List<(string Point, object Extension)> _extensions = [];

    /// <summary>One plugin the host was given, and whether it loaded.</summary>
    public sealed record InstalledPlugin(PluginManifest Manifest, bool Loaded, string? Problem);

    /// <summary>Every plugin given to <see cref="Load"/>, loaded or not, in the order given.</summary>
    public IReadOnlyList<InstalledPlugin> Installed
    {
        get
        {
            lock (_lock)
            {
                return [.. _installed];
            }
        }
    }

    /// <summary>Loads a plugin: runs its registrations, keeping them only if every one is allowed.</summary>
    public void Load(ICreatePlugin plugin)
    {
        var registrar = new Registrar(plugin.Manifest);
        string? problem = null;
        try
        {
            plugin.Register(registrar);
        }
        catch (Exception exception)
        {
            problem = exception.Message;
            Log.Warn($"Plugin {plugin.Manifest.Id} could not be loaded.", exception);
        }
        problem ??= registrar.Problem;
        lock (_lock)
        {
            if (_installed.Any(installed => installed.Loaded && installed.Manifest.Id == plugin.Manifest.Id) && problem is null)
            {
                problem = $"A plugin called {plugin.Manifest.Id} is already loaded.";
            }
            _installed.Add(new InstalledPlugin(plugin.Manifest, problem is null, problem));
            if (problem is null)
            {
                _extensions.AddRange(registrar.Added);
            }
        }
    }

    /// <summary>Every extension of type <typeparamref name="T"/> registered under <paramref name="extensionPoint"/>, in load and registration order.</summary>
    public IReadOnlyList<T> All<T>(string extensionPoint) where T : class
    {
        lock (_lock)
        {
            return _extensions.Where(each => each.Point == extensionPoint).Select(each => each.Extension).OfType<T>().ToList();
        }
    }

    private sealed class Registrar(PluginManifest manifest) : IExtensionRegistrar
    {
        public List<(string Point, object Extension)> Added { get; } = [];

        public string? Problem { get; private set; }

        public void Add<TExtension>(string extensionPoint, TExtension extension) where TExtension : class
        {
            if (!manifest.Provides.Contains(extensionPoint))
            {
                Problem ??= $"Plugin {manifest.Id} registered under '{extensionPoint}', which its manifest does not provide.";
                return;
            }
            Added.Add((extensionPoint, extension));
        }
    }
}
