using Lornetec.HttpListener.Create.Configuration;
using Lornetec.HttpListener.Create.Licensing;
using Lornetec.HttpListener.Create.Services;
using Lornetec.HttpListener.Create.Telemetry;

namespace Lornetec.HttpListener.Create.Sources;

/// <summary>
/// What the surface carries about one running host: the clock, licence and policy in force, where settings and
/// marker files live, the application's non-web actions, and where errors, usage reports and pending starts go.
/// </summary>
public sealed record CreateHostContext(
    TimeProvider Clock,
    ICreateLicence Licence,
    ICreatePolicy Policy,
    UpdateService Updates,
    IReadOnlyCollection<string> AllowedOrigins,
    string HostVersion,
    IAppActions App,
    Func<string, CancellationToken, Task> AfterSettingsChanged,
    Action<Exception> ReportError,
    string SettingsPath,
    string? ComparesRoot,
    string? ListenerTokenPath,
    IReadOnlyDictionary<string, string> SettingDefaults,
    string? FirmSettingsPath)
{
    /// <summary>Where usage reports go: nowhere by default.</summary>
    public ICreateTelemetry Telemetry { get; init; } = NoTelemetry.Instance;

    /// <summary>Where firm log entries go; nowhere by default.</summary>
    public IFirmLog FirmLog { get; init; } = NoFirmLog.Instance;
    /// <summary>
    /// Each record built without these gets its own instance; a with-copy shares the original's.
    /// </summary>
    public PaneLog PaneLog { get; init; } = new();
    public PendingStarts Starts { get; init; } = new();

    /// <summary>Seed settings; empty by default.</summary>
    public SeedPack Seeds { get; init; } = SeedPack.Empty;

    /// <summary>
    /// Cached per record: a with-copy carries an already-built Marker along, even when the copy's
    /// SettingsPath differs.
    /// </summary>
    private Marker? _pane;

    /// <summary>
    /// Marker file beside the settings file, recording that the pane has been seen. Created on first use.
    /// </summary>
    public Marker Pane => _pane ??= new(MarkerPath("pane-seen"));
    private Marker? _getStarted;

    /// <summary>
    /// Marker file beside the settings file, recording that getting started is done. Created on first use.
    /// </summary>
    public Marker GetStarted => _getStarted ??= new(MarkerPath("get-started.done"));

    /// <summary>
    /// A relative SettingsPath is resolved against the current directory when first read;
    /// C:\Data\settings.json gives C:\Data\pane-seen. The "." fallback covers a root path.
    /// </summary>
    private string MarkerPath(string name) =>
        Path.Combine(Path.GetDirectoryName(Path.GetFullPath(SettingsPath)) ?? ".", name);

    /// <summary>Settings reader/writer over this launch's policy.</summary>
    public ICreateSettings Settings => new CreateSettingsFile(Policy, SettingsPath, SettingDefaults, FirmSettingsPath);
}
