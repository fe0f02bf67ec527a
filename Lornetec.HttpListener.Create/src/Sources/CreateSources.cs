using Lornetec.HttpListener.Create.Configuration;
using Lornetec.HttpListener.Create.Extensibility;
using Lornetec.HttpListener.Create.Licensing;
using Lornetec.HttpListener.Create.Services;
using Lornetec.HttpListener.Create.Telemetry;

namespace Lornetec.HttpListener.Create.Sources;

/// <summary>
/// Every moving part the create service composes its HTTP surface, its
/// in-process pipeline, and its workflow from, broken into the
/// <see cref="Systems" /> the create service runs and the
/// <see cref="Host" /> it runs them in. Both derive from this record's
/// members, so the two halves cannot disagree.
/// </summary>
/// <remarks>
/// Construct it with object syntax, setting <see cref="Directory" />,
/// <see cref="Matters" /> and <see cref="Dms" /> plus the other required
/// members and whatever else the product carries.
/// </remarks>
public sealed record CreateSources
{
    /// <summary>
    /// Every moving part the create service composes its HTTP surface from,
    /// derived from this record's members.
    /// </summary>
    public CreateSystems Systems => new(
        Directory,
        Matters,
        Contacts,
        Dms,
        Publisher,
        AfterPublish,
        Compare,
        Documents,
        Favourites,
        DraftsRoot,
        DraftingAidsPath)
    {
        Libraries = Libraries,
        Thumbnails = Thumbnails,
        FiledCopies = FiledCopies,
        LiveMatters = LiveMatters,
        DraftTitles = DraftTitles,
    };

    /// <summary>The named directories a team draft is keyed by.</summary>
    public ILibraryWorkspaces? Libraries { get; init; }

    /// <summary>
    /// The execution half of the firm's composition — the moving parts the
    /// workflow runs in-process.
    /// </summary>
    public CreateHostContext Host =>
        new(Clock, Licence, Policy, Updates, AllowedOrigins, HostVersion, App,
            AfterSettingsChanged, ReportError, SettingsPath, ComparesRoot, ListenerTokenPath,
            SettingDefaults, FirmSettingsPath)
        {
            Telemetry = Telemetry,
            FirmLog = FirmLog,
            PaneLog = PaneLog,
            Starts = Starts,
            Seeds = Seeds,
        };

    /// <summary>The company's own defaults — <see cref="Configuration.SeedPack.Empty" /> means none.</summary>
    public SeedPack Seeds { get; init; } = SeedPack.Empty;

    /// <summary>Which new-document names each matter has issued — the naming scheme's <c>{seq}</c>.</summary>
    public DraftTitles DraftTitles { get; init; } = new();

    /// <summary>
    /// What each checked-in document was filed as.
    /// </summary>
    public FiledCopyChecks FiledCopies { get; init; } = new();

    /// <summary>The pane's activity log.</summary>
    public PaneLog PaneLog { get; init; } = new();

    /// <summary>Where starts that arrived before their recipe resolved wait for redelivery — see <see cref="Services.PendingStarts" />.</summary>
    public PendingStarts Starts { get; init; } = new();

    /// <summary>
    /// Where the create service's own errors go. Defaults to
    /// <see cref="NoTelemetry" />; a deployment is expected to supply a
    /// real implementation.
    /// </summary>
    public ICreateTelemetry Telemetry { get; init; } = NoTelemetry.Instance;

    /// <summary>The firm's own record of what happened — drafting and filing. Defaults to <see cref="NoFirmLog" />.</summary>
    public IFirmLog FirmLog { get; init; } = NoFirmLog.Instance;

    /// <summary>The firm's staff.</summary>
    public required IFirmDirectory Directory { get; init; }

    /// <summary>The firm's matters.</summary>
    public required IMatterSource Matters { get; init; }

    /// <summary>The live matter watchers.</summary>
    public MatterSourceHosts LiveMatters { get; init; }

    /// <summary>Where the firm's document system lives.</summary>
    public required IDmsTarget Dms { get; init; }

    /// <summary>The records the document system doesn't carry.</summary>
    public required DocumentRecords Documents { get; init; }

    /// <summary>The firm's bookmarked documents.</summary>
    public required FavouriteStore Favourites { get; init; }

    /// <summary>Where drafted libraries are registered during an edit.</summary>
    public ILibraryPublisher Publisher { get; init; }

    /// <summary>The host's hook around publishing a library. <c>null</c> is none.</summary>
    public Func<CancellationToken, Task>? AfterPublish { get; init; }

    /// <summary>Where resulting drafts live — the create service's own bookkeeping, not the document system's.</summary>
    public required string DraftsRoot { get; init; }

    /// <summary>Where the firm's drafting aids live.</summary>
    public string? DraftingAidsPath { get; init; }

    /// <summary>Matter contacts. Defaults to <see cref="NoContactSource" />.</summary>
    public IContactSource Contacts { get; init; } = new NoContactSource();

    /// <summary>The clock. Defaults to <see cref="System.TimeProvider.System" />.</summary>
    public TimeProvider Clock { get; init; } = TimeProvider.System;

    /// <summary>Desktop-Word comparison. Defaults to <see cref="LornetecDesktopCompare" />.</summary>
    public IDesktopCompare Compare { get; init; } = new LornetecDesktopCompare();

    /// <summary>Thumbnails of the open draft. Defaults to <see cref="NoThumbnails" />.</summary>
    public ITemplateThumbnailRenderer Thumbnails { get; init; } = NoThumbnails.Instance;

    /// <summary>
    /// What this firm's create service answers. Defaults to
    /// <see cref="NoCreatePolicy" />.
    /// </summary>
    public ICreatePolicy Policy { get; init; } = new NoCreatePolicy();

    /// <summary>Where the saved settings live — <c>settings.json</c>.</summary>
    public required string SettingsPath { get; init; }

    /// <summary>The product's defaults for the settings it offers. Defaults to none.</summary>
    public IReadOnlyDictionary<string, string> SettingDefaults { get; init; } = new Dictionary<string, string>();

    /// <summary>Where the firm's layer of manageable settings lives — <c>firm.json</c>. <c>null</c> serves no firm layer.</summary>
    public string? FirmSettingsPath { get; init; }

    /// <summary>The product's lifecycle actions.</summary>
    public IAppActions? App { get; init; }

    /// <summary>The platform's update check.</summary>
    public UpdateService Updates { get; init; }

    /// <summary>The platform's licensing. Defaults to <see cref="PreviewCreateLicence" />.</summary>
    public ICreateLicence Licence { get; init; } = new PreviewCreateLicence();

    /// <summary>The browser origins the API answers — <see cref="CreateOrigins.Shipped" /> by default.</summary>
    public IReadOnlyCollection<string> AllowedOrigins { get; init; } = CreateOrigins.Shipped;

    /// <summary>The host's hook, run once the settings change.</summary>
    public Func<string, CancellationToken, Task>? AfterSettingsChanged { get; init; }

    /// <summary>Where the product's own failures are reported.</summary>
    public Action<Exception>? ReportError { get; init; }

    /// <summary>Where the headless companion's bearer token lives.</summary>
    public required string ListenerTokenPath { get; init; }

    /// <summary>Where desktop compares run — one directory per run.</summary>
    public required string ComparesRoot { get; init; }

    /// <summary>The running service's build version.</summary>
    public string? HostVersion { get; init; }

    /// <summary>
    /// Sources kept as files under <paramref name="root" />, labelled as a demo.
    /// </summary>
    public static CreateSources FromFolder(
        string root,
        string? hostVersion = null,
        Func<IDmsTarget, IDmsTarget>? dms = null,
        IContactSource? contacts = null,
        string? mattersFrom = null) => new()
        {
            Contacts = contacts ?? new NoContactSource(),
            HostVersion = hostVersion,
            Directory = new FileFirmDirectory(
                Path.Combine(root, "directory.json"),
                "Firm directory (demo)",
                Path.Combine(root, "authors.json")),
            Matters = new FileMatterSource(
                Path.Combine(root, "matters.json"),
                mattersFrom ?? "SharePoint (demo)"),
            Dms = (dms ?? (static folder => folder))(
                new FolderDmsTarget(
                    Path.Combine(root, "dms"),
                    "SharePoint (demo)",
                    "demo")),
            Documents = new DocumentRecords(Path.Combine(root, "documents")),
            Favourites = new FavouriteStore(Path.Combine(root, "favourites.json")),
            DraftsRoot = Path.Combine(root, "drafts"),
            DraftingAidsPath = Path.Combine(root, "drafting-aids.json"),
            ComparesRoot = Path.Combine(root, "compares"),
            SettingsPath = Path.Combine(root, "settings.json"),
            FirmSettingsPath = Path.Combine(root, "firm.json"),
            ListenerTokenPath = Path.Combine(root, "listener-token"),
        };
}
