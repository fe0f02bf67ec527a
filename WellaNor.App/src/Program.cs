/*
 * Starts the app. Main runs Velopack's install hooks, moves an older data folder, sets up logging,
 * then builds a host whose WPF startup callback wires settings, connections, plugins, the local
 * listener and the tray icon. Settings, Policy and DataRoot are static, and every part of Program
 * shares them. The callback builds one CreateSources record and hands it to the listener, the tray
 * and the app actions. It also keeps that record in iManageSources, so later launch links reach
 * the same sources. Launch links go through OpenAskedFor. The Exit handler releases what the
 * callback built, then applies an update or relaunches.
 */
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using Lornetec.AppHost;
using WellaNor.App.Bundle;
using WellaNor.App.Ipc;
using Lornetec.Dms.SharePoint;
using Lornetec.ExceptionHandling;
using Lornetec.HttpListener.Common.SessionRouting;
using Lornetec.HttpListener.Create;
using Lornetec.HttpListener.Create.Configuration;
using Lornetec.HttpListener.Create.Extensibility;
using Lornetec.HttpListener.Create.Launch;
using Lornetec.HttpListener.Create.Licensing;
using Lornetec.HttpListener.Create.Services;
using Lornetec.HttpListener.Create.Sources;
using Lornetec.HttpListener.Create.Telemetry;
using Lornetec.HttpListener.Create.Transport;
using Lornetec.Identity;
using Lornetec.Ioc;
using log4net;
using Velopack;

namespace WellaNor.App;

/// <summary>The app's entry point: setup, wiring, and the message loop.</summary>
internal static partial class Program
{
    /// <summary>
    /// Anything logged before ConfigureLogging attaches the rolling file appender to the root
    /// logger has no appender to reach.
    /// </summary>
    static readonly ILog Log = LogManager.GetLogger(typeof(Program));
    /// <summary>
    /// The single policy object the running app reads. OnAfterInstall builds its own
    /// RegistryCreatePolicy, because the install hook runs before the rest of startup.
    /// </summary>
    static readonly ICreatePolicy Mode = new RegistryCreatePolicy();

    /// <summary>
    /// Returns the same instance on every call, so Settings, the sources record and the startup
    /// checks all see one policy.
    /// </summary>
    internal static ICreatePolicy Policy => Mode;

    /// <summary>
    /// This is per user, under local application data, e.g. ...\AppData\Local\Lornetec\Create.
    /// </summary>
    public static string DataRoot { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Lornetec", "Create");

    /// <summary>The built-in setting defaults: appSettings keys with a <c>Default.</c> prefix and a value, read without the prefix.</summary>
    internal static IReadOnlyDictionary<string, string> SettingDefaults { get; } =
        ConfigurationManager.AppSettings.AllKeys
           .Where(key => key?.StartsWith("Default.", StringComparison.Ordinal) == true
                         && !string.IsNullOrWhiteSpace(ConfigurationManager.AppSettings[key]))
           .ToDictionary(key => key.Substring("Default.".Length),
                         key => ConfigurationManager.AppSettings[key].Trim());

    /// <summary>
    /// Static initializers in one file run in textual order. Mode, DataRoot and SettingDefaults
    /// must therefore stay declared above this one, or this would see null. The object combines the
    /// policy, the per-user settings.json, the appSettings defaults and firm.json.
    /// </summary>
    internal static ICreateSettings Settings { get; } = new CreateSettingsFile(Policy,
        Path.Combine(DataRoot, "settings.json"), SettingDefaults, Path.Combine(DataRoot, "firm.json"));

    /// <summary>Where an older copy kept its data, before <see cref="DataRoot"/>.</summary>
    static string LegacyDataRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WellaNor");

    /// <summary>Set when a downloaded update should replace the running copy as the app exits.</summary>
    public static bool RestartForUpdate { get; set; }

    /// <summary>Set when the app should start again once it has exited.</summary>
    public static bool RestartAfterExit { get; set; }

    /// <summary>The sources the running listener serves, for a link that starts a document from iManage Work.</summary>
    static CreateSources? iManageSources;

    // STAThread: the UI thread must be a single-threaded apartment.
    /// <param name="args">The command line, beginning with a protocol link when the browser or Office started this instance.</param>
    [STAThread]
    static int Main(string[] args)
    {
        // First: Velopack's install and uninstall hooks run here.
        VelopackApp.Build()
           .OnAfterInstallFastCallback(_ => OnAfterInstall())
           .OnBeforeUninstallFastCallback(_ => OnBeforeUninstall())
           .Run();

        // Runs before the host is built, so anything the host or its modules send over the network
        // comes after it.
        CorporateProxy.SignInAsUser();

        // The rest of Main uses the array this returns, not the original command line.
        args = Relaunch.WaitIfAsked(args, Relaunch.Wait);

        // Before anything reads DataRoot: an older copy's data folder moves into it once.
        MoveLegacyDataRoot();

        // LogFile.Choose picks between two paths under DataRoot, given the Windows session id.
        // ConfigureLogging also stamps that session id on every line. Logging starts after the
        // legacy move, so the log lands in the final data folder.
        ConfigureLogging(LogFile.Choose(Path.Combine(DataRoot, "logs", "create.log"),
            Path.Combine(DataRoot, "create-log"), Process.GetCurrentProcess().SessionId));

        // Both WinForms calls must come before any WinForms window is created.
        // SetCompatibleTextRenderingDefault throws once a window exists.
        System.Windows.Forms.Application.EnableVisualStyles();
        System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);

        // The host's own Sentry, licensing and telemetry are off, and this method starts
        // AppTelemetry and LicensingMode itself. The container the modules fill later supplies
        // IAuthCoordinator, ISharePointService and CreateShell.
        var hostBuilder = AppHostBuilder.Create(LaunchRequest.AsLink(args), new AppHostOptions
            {
                ProductId = "wellanor",
                ProductName = "WellaNor",
                LaunchUri = "wellanor://",
                IpcConfig = CreatePipeConfig.Instance,
                UseSentry = false,
                // Velopack is started by hand above, before any policy value is read.
                UseVelopack = false,
                UseLicensing = false,
                UseTelemetry = false,
            }).AddModules(new SharePointModule(), new CreateModule());

        // The predicate sends every exception to AppTelemetry and answers false for each one.
        return hostBuilder
           .ReportExceptionWhen(exception =>
            {
                AppTelemetry.Report(exception);
                return false;
            })
           .ConfigureCef(cef => cef.RegisterScheme(
                "createapp",
                new CreateSchemeHandlerFactory(), "app", false, true))
          .OnWpfStartup(ctx =>
           {
               // The host has started Cef and built its container.
               var hostStart = DateTime.Now - Process.GetCurrentProcess().StartTime;
               // Read before the CreateDirectory below; in the other order it would always be
               // false. It only feeds the App.Started event. The first-run claim that can turn on
               // start with Windows goes through ClaimFirstRun instead.
               var firstRun = !Directory.Exists(DataRoot);
               Directory.CreateDirectory(DataRoot);

               // The marker brackets the session. Begin's answer is sent as uncleanExit in
               // App.Started, and running.End is the first step of the Exit handler.
               var running = new RunMarker(Path.Combine(DataRoot, "running"));
               var uncleanExit = running.Begin();

               var folders = new CreateDataFolder(DataRoot);
               folders.MoveIntoLibraries();
               // Seeds from the starter folder shipped beside the executable, with the
               // templateLibrary setting. This runs after MoveIntoLibraries has rearranged the
               // folders.
               folders.Seed(Path.Combine(AppContext.BaseDirectory, "starter"), Settings.Get("templateLibrary"));

               // Both calls catch their own access and I/O failures and log them, so startup goes
               // on without the protocol or the add-in.
               RegisterProtocol();
               AskForMarketplaceAddIn();

               // Applies the policy only when it has a value. Without one, the user's own choice
               // stays, and ClaimFirstRun may switch it on at the first run.
               if (Policy.StartWithWindows is { } startAtLogon)
               {
                   UserRegistrations.Current.SetStartWithWindows(startAtLogon);
               }

               // Non-null when a per-user copy exists beside the machine-wide install. The case is
               // only logged, and startup continues.
               var blockedCopy = CreateInstall.Current.PerUserCopy;
               if (blockedCopy != null)
               {
                   Log.Warn($"Installed for this computer and also for this user alone, in {blockedCopy}: whichever starts first runs, and " +
                            "that one updates itself.");
               }

               var displayVersion = CreateInstall.Current.DisplayVersion ?? CreateUpdater.InstalledVersion()
                                                                         ?? Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.0.0";

               // The tenant is read through a lambda, so each use sees the current setting rather
               // than the value at startup.
               var connections = CreateConnection.All(Settings.Firm, ctx.Container.Get<IAuthCoordinator>(), ctx.Container.Get<ISharePointService>(),
                   () => Settings.Get("microsoft365.tenant"));
               // The channel is "dev" when appSettings has no ReleaseChannel. The connection count
               // is read through a lambda on each use.
               var telemetry = AppTelemetry.Start(Settings, DataRoot,
                   channel:              ConfigurationManager.AppSettings["ReleaseChannel"] ?? "dev",
                   version:              displayVersion,
                   sentryDsn:            ConfigurationManager.AppSettings["SentryDsn"],
                   connections:          () => connections.Count);
               // A static slot, so every iManage connection made later reports to this same
               // telemetry.
               ImanageConnection.Telemetry = telemetry;

               foreach (var connection in connections)
               {
                   // Tags each sign-in with its connection's id, or "default" when the id is null.
                   connection.SignIn.Telemetry = (telemetry, connection.Id ?? "default");
                   connection.SignIn.InUse = () => SetupScopes.Of(Settings);
               }

               // The same port is passed to the session routing check, to the listener and to the
               // log text.
               const int Port = 5046;
               var tokenRoot = Path.Combine(DataRoot, "imanage-tokens");
               // iManage tokens are kept under tokenRoot. live is refreshed from firm settings
               // here, after each sync and after each publish.
               var live = new LiveSystemConnections(connection => SystemConnectionMaker.Make(connection, tokenRoot));
               live.Refresh(Settings.Firm);
               // Gives each live connection object one filing target, made by MakeDmsTarget on
               // first request and reused afterwards. An entry lives only as long as its
               // connection object. A connection kind other than iManage or folder makes
               // MakeDmsTarget throw ArgumentException out of GetValue.
               var folderDestinations = new ConditionalWeakTable<ISystemConnection, IDmsTarget>();
               var localFolders = new LocalFolderFiling(Settings);

               // The first connection publishes the library and reads the directory and contacts.
               var publisher = connections[0];
               // Indexing the first connection requires CreateConnection.All to return at least
               // one. SharePoint and Graph here both belong to that publisher.
               var sp = publisher.SharePoint;
               var graph = publisher.Graph;

               var actions = new AppActions(connections, folders.Primary.Templates,
                   () => live.All);
               // After each sync, the live system connections are rebuilt from the current firm
               // settings.
               actions.Synced += () => live.Refresh(Settings.Firm);

               var updater = new CreateUpdater();
               var licence = LicensingMode.Choose();
               // Policy.AutomaticUpdates is read through a lambda on each use, so a policy change
               // needs no restart.
               var updates = new UpdateService(updater, () => Policy.AutomaticUpdates);

               // The plugin contract, with first party connectors in it as plugins rather than beside it.
               var plugins = new PluginRegistry();
               plugins.Load(BuiltInPlugin.Core());
               // Registers one object for each capability it describes. The dms-target entries are
               // added once per connection.
               plugins.Load(new BuiltInPlugin(BuiltInPlugin.Describe(
                       "lornetec.microsoft365", "Microsoft 365", "library-backend", "dms-target", "connector",
                       "matter-connector", "profile-writer", "contact-source") with
                       {
                           Integrations =
                           [
                               BuiltInPlugin.Integration("filing", "microsoft365", "Microsoft 365",
                                   "Files to the matter's SharePoint or OneDrive folder."),
                               BuiltInPlugin.Integration("matters", "sharepoint-list", "SharePoint list",
                                   "Matters, clients and their contacts from a list on a SharePoint site."),
                               BuiltInPlugin.Integration("contacts", "outlook", "Outlook contacts",
                                   "Your own contacts in Outlook."),
                               BuiltInPlugin.Integration("directory", "entra", "Microsoft Entra ID",
                                   "The firm's people, offices, titles and phone numbers, including Active Directory synced to Entra."),
                           ],
                       },
                   registrar =>
                   {
                       // The backend publishes through the first connection's SharePoint. Other
                       // libraries resolve their SharePoint by connection id, and an unknown id
                       // yields null.
                       registrar.Add<ITemplateLibraryBackendFactory>("library-backend", new GraphLibraryBackend.Factory(sp, folders.LibraryTree, null, null,
                           id => connections.FirstOrDefault(connection => connection.Id == id)?.SharePoint));
                       foreach (var connection in connections)
                       {
                           // Each target's lambdas look up the firm connection with this id at
                           // call time. Profiles and folder changes in firm settings therefore
                           // reach the target without rebuilding it.
                           var worker = connection.Id;
                           registrar.Add<IDmsTarget>("dms-target", new SharePointDmsTarget(connection.SharePoint, worker, connection.Label,
                               () => OneDriveFallback.Allowed(Program.Settings),
                               () => Program.Settings.Firm?.Connections.FirstOrDefault(firm => firm.Id == worker) is { } firmConnection
                                   ? FirmProfiles.Of(firmConnection)
                                   : null,
                               () => Program.Settings.Firm?.Connections.FirstOrDefault(firm => firm.Id == worker)?.Folder));
                       }

                       // Null fields and no prefixes; the iManage writer below gets
                       // ImanageDmsTarget.WritableFields and its own two prefixes.
                       registrar.Add<IProfileWriter>("profile-writer", new ProfileWriter("microsoft365", null, []));

                       // This connector and the Active Directory one both use directory.json under
                       // DataRoot.
                       registrar.Add<ICreateConnector>("connector",
                           new DirectoryConnector(graph, Path.Combine(DataRoot, "directory.json"), settings: Settings));
                       // A null id gives the first connection's SharePoint. Any other id gives the
                       // matching connection's SharePoint, or null when none matches.
                       registrar.Add<IMatterConnector>("matter-connector", new SharePointListConnector(id =>
                           id is null ? sp : connections.FirstOrDefault(connection => connection.Id == id)?.SharePoint));
                       registrar.Add<IContactSource>("contact-source", new OutlookContactSource(graph));
                   }));
               // iManage filing targets come from the live connections through MakeDmsTarget, in
               // the available list given to DmsTargets below, not from this registrar.
               plugins.Load(new BuiltInPlugin(BuiltInPlugin.Describe(
                       "lornetec.imanage", "iManage Work", "dms-target", "matter-connector", "profile-writer") with
                       {
                           Integrations =
                           [
                               BuiltInPlugin.Integration("filing", "imanage", "iManage Work",
                                   "Preview. Files to the matter's workspace in iManage Work, a new version each time a document is filed again. " +
                                   "Your firm adds its iManage server in firm settings. Not yet tried against every iManage setup: if filing fails, " +
                                   "send your logs from Support, Export logs."),
                               BuiltInPlugin.Integration("matters", "imanage", "iManage Work workspaces",
                                   "Matters from iManage Work's workspaces: each with a matter number is a matter, and files into its own workspace."),
                           ],
                       },
                   registrar =>
                   {
                       registrar.Add<IProfileWriter>("profile-writer",
                           new ProfileWriter("imanage", ImanageDmsTarget.WritableFields, ["workspace.", "imanage.user"]));
                       registrar.Add<IMatterConnector>("matter-connector",
                           new ImanageWorkspaceConnector(id =>
                           {
                               // Resolved from live.All at call time, so it follows each refresh.
                               // Returns null when no live iManage connection has the id.
                               var connection = live.All.OfType<ImanageConnection>().FirstOrDefault(candidate => candidate.Id == id);
                               return connection is null ? null : (connection, connection.Library);
                           }));
                   }));
               // Registers nothing. Folder targets come from the live connections and from
               // localFolders.Targets in the available list below.
               plugins.Load(new BuiltInPlugin(BuiltInPlugin.Describe("lornetec.folder", "Network folder", "dms-target") with
                       {
                           Integrations =
                           [
                               BuiltInPlugin.Integration("filing", "folder", "Network folder",
                                   "Files to a folder per matter on the firm's network, for a firm without a document system. " +
                                   "Your firm adds the folder in firm settings."),
                           ],
                       },
                   _ => { }));

               plugins.Load(new BuiltInPlugin(BuiltInPlugin.Describe("lornetec.activedirectory", "Active Directory", "connector") with
                       {
                           Integrations =
                           [
                               BuiltInPlugin.Integration("directory", "active-directory", "Active Directory (on-premises)",
                                   "The firm's people from Active Directory on its own network, read as the signed-in Windows user, where it does " +
                                   "not sync to Entra ID."),
                           ],
                       },
                   registrar => registrar.Add<ICreateConnector>("connector", new ActiveDirectoryConnector(Settings,
                       Path.Combine(DataRoot, "directory.json"), LdapDirectory.Connect))));

               plugins.Load(BuiltInPlugin.Demo(Path.Combine(DataRoot, "dms")));
               // Built after the fixed plugins above. The template library plugin is loaded later,
               // because it needs the libraries built next; the ConnectorRegistry reads it through
               // plugins.All.
               var registries = CreateExtensions.From(plugins);

               // The firm's matter sources and connections, read from settings on each call.
               var matterSources = new MatterSourceHosts(registries.MatterConnectors,
                   () => MatterSourceList.Of(Settings), () => Program.Settings.Firm?.Connections ?? [],
                   DataRoot, folders.MatterListState,
                   () => Program.Settings.Firm?.SameMatterBy);

               var libraries = new TemplateLibraries(Settings, folders,
                   plugins.All<ITemplateLibraryBackendFactory>("library-backend"), Path.Combine(DataRoot, "authors.json"),
                   Path.Combine(DataRoot, "drafts"));
               var catalogue = libraries.Catalogue;
               // Can only load once libraries exists, since its connector is
               // libraries.PrimaryConnector.
               plugins.Load(new BuiltInPlugin(BuiltInPlugin.Describe("lornetec.library", "Template library", "connector"),
                   registrar => registrar.Add<ICreateConnector>("connector", libraries.PrimaryConnector)));
               // Settings and the signed-in name are read through lambdas on each use.
               var firmLog = new FirmLog(DataRoot, () => Program.Settings, () => actions.SignedInAs);

               // The same pack goes to sources.Seeds and to each library binding.
               var seedPack = SeedPack.Empty;
               // The available list is rebuilt on every call: each live connection's cached
               // target, then the local folder targets. The contact source is the first one
               // registered, or null when none is.
               var sources = CreateSources.FromFolder(DataRoot, displayVersion,
                       DmsTargets(plugins, () =>
                       [
                           .. live.All.Select(connection => folderDestinations.GetValue(connection, MakeDmsTarget)),
                           .. localFolders.Targets(),
                       ]),
                       plugins.All<IContactSource>("contact-source") is [var contactSource, ..] ? contactSource : null, matterSources.Label) with
                   {
                       Publisher = libraries.Primary,
                       Libraries = libraries,
                       Policy = Policy,
                       SettingDefaults = SettingDefaults,
                       App = actions,
                       Updates = updates,
                       Licence = licence,
                       AfterSettingsChanged = (_, cancellationToken) => actions.SyncAsync(cancellationToken),
                       ReportError = exception => ExceptionsPubSub.Instance.RequestHandling(
                           AppTelemetry.From(exception, "listener")),
                       Telemetry = telemetry,
                       FirmLog = firmLog,
                       AfterPublish = async cancellationToken =>
                       {
                           // ConfigureAwait(false) lets the live refresh after the sync run on a
                           // thread-pool thread rather than the UI thread.
                           await libraries.PrimarySync.SyncAsync(cancellationToken).ConfigureAwait(false);
                           live.Refresh(Program.Settings.Firm);
                       },
                       Thumbnails = new FirstThumbnails(
                           // The layout renderer first, Word's own after it.
                           new DocxLayoutThumbnailRenderer(),
                           new WordThumbnailRenderer()),
                       Seeds = seedPack,
                   };

               // Built as a second step, because wrapping the matters needs the Matters of the
               // record just made.
               sources = sources with
               {
                   Matters = matterSources.Matters(sources.Matters),
                   LiveMatters = matterSources,
               };
               actions.Sources = sources;
               actions.Templates = catalogue;
               // NewFromImanage does nothing until this is set.
               iManageSources = sources;

               // When the session routing service already serves the port, this listener gets a
               // pipe for its own Windows session instead. Otherwise PipeName stays null.
               var forListener = SessionRoutingListener.IsServing(Port, "create");
               var listener = new CreateListener(Port, catalogue, sources, registries)
               {
                   PipeName = forListener ? SessionPipe.Name(Port, SessionPipe.CurrentSession) : null,
               };
               // A failed start does not throw; its result is logged below and shown through the
               // tray's message.
               var start = listener.Run();

               var idStamping = new OpenDocIdStamps(catalogue, sources.Systems, sources.Host);
               // DocIdStamp.On is read on each save, so turning the setting off takes effect at
               // once. The Exit handler disposes this.
               var saveStamping = new WordDocIdOnSave(idStamping.FindAsync, found => idStamping.Track(found, "save"), () => DocIdStamp.On(Program.Settings));
               saveStamping.Start();

               var which = forListener ? $"behind the listener service on {listener.PipeName}" : $"on {Port}";

               if (!start.Success)
               {
                   Log.Info($"Listener did not start {which}: {start.ErrorMessage}");
               }
               else
               {
                   Log.Info($"WellaNor {displayVersion} listening {which}, " +
                            $"reading templates in {catalogue.Root}{(catalogue.Several ? $", with {catalogue.Members.Count} libraries" : "")}");
               }

               var connectors = new ConnectorRegistry(null, DataRoot);
               // Every connector plugin goes in, including the template library's primary
               // connector loaded above. The other libraries' connectors and the matter source
               // connectors are added as lambdas read later.
               foreach (var connector in plugins.All<ICreateConnector>("connector")) connectors.Add(connector);
               connectors.Add(() => libraries.OtherConnectors);
               connectors.Add(matterSources.Connectors);

               // The tray's exit lambda calls Shutdown on this application, which raises the Exit
               // handler below.
               var uiContext = System.Windows.Application.Current;
               // The version here has no fallback chain, so it can be null. The message is null
               // when the listener started, and otherwise says whether the port was taken.
               var tray = new TrayIcon(CreateInstall.Current.DisplayVersion ?? CreateUpdater.InstalledVersion(), start.Success ? null :
                        listener.PortInUse ? "Another program is using the connection Word needs. Restart your computer." :
                            "WellaNor couldn't open its connection to Word. Restart it.",
               () => uiContext.Shutdown(), catalogue, connections, connectors, updater, updates);

               ctx.Container.Get<CreateShell>().Tray = tray;
               tray.Telemetry = telemetry;
               actions.Tray = tray;
               tray.OwnerToolsRefusal = () => CreateAccess.OwnerToolsRefusal(sources.Host, catalogue);
               tray.RestartWords = () => actions.RestartWordsForTray;

               // Both bindings are built per transport, each time the tray asks for one.
               tray.BindSettings = transport => new CreateSettingsBindings(transport, sources.Host, catalogue, plugins, sources.Dms, sources.Matters);
               tray.BindLibrary = transport => new CreateLibraryBindings(transport, sources.Systems, sources.Host, catalogue, registries)
                   { Seeds = seedPack };
               // running.End comes first, so the marker records a clean exit. After the disposals,
               // a pending update takes precedence over a plain restart when both flags are set.
               uiContext.Exit += (_, _) =>
               {
                   running.End();
                   saveStamping.Dispose();
                   listener.Dispose();
                   tray.Dispose();
                   updates.Dispose();
                   ((IDisposable)licence).Dispose();
                   libraries.Dispose();
                   firmLog.Dispose();
                   foreach (var connection in connections) connection.Dispose();
                   if (RestartForUpdate)
                   {
                       tray.Updater.ApplyAndRestart();
                   }
                   else if (RestartAfterExit)
                   {
                       // Last, after every resource above has been released.
                       Relaunch.Start();
                   }
               };

               // Neither call is awaited; both run on while startup finishes.
               tray.SyncOnStartAsync();
               tray.CheckForUpdateAsync();
               // Fire and forget: waits fifteen seconds, then warms the preview layout. Any
               // exception is caught and logged, so it never surfaces from the discarded task.
               _ = Task.Run(async () =>
               {
                   await Task.Delay(TimeSpan.FromSeconds(15)).ConfigureAwait(false);
                   try
                   {
                       var preview = Stopwatch.StartNew();
                       DraftLayout.WarmUp();
                       Log.Info($"Warmed the template preview layout in {preview.ElapsedMilliseconds} ms.");
                   }
                   catch (Exception exception)
                   {
                       Log.Warn("Could not warm the template preview layout; the first preview lays out slower.", exception);
                   }
               });

               // A running instance forwards a link here, so read the message it arrived with rather than args, which still hold only the first.
               var launch = ctx.ClaimLaunchMessage() ?? string.Join(' ', ctx.Args);
               // Empty when no message was forwarded and the command line had no arguments.
               if (launch.Length > 0)
               {
                   Log.Info("Started with: " + launch);
               }

               // ClaimFirstRun is passed as a callback, so the claim happens only if AtStart calls
               // it. A null result opens nothing.
               if (LaunchRequest.AtStart(launch, () => ClaimFirstRun(folders)) is { } asked)
               {
                   OpenAskedFor(tray, asked, launch);
               }

               // hostMs was measured before the data folder work, and ms at this point. UpdateFrom
               // rewrites last-version as a side effect, so it must run once per start.
               // policyLocks counts the settable firm keys, plus templateLibrary and libraries,
               // whose source is Policy.
               telemetry.Track(TelemetryEvent.Of("App.Started",
               [
                   ("ms", DateTime.Now - Process.GetCurrentProcess().StartTime),
                   ("hostMs", hostStart),
                   ("firstRun", firstRun),
                   ("updatedFrom", UpdateFrom(displayVersion)),
                   ("startWithWindows", UserRegistrations.Current.StartsWithWindows),

                   // A setting the policy layer owns on this computer; counting the locked keys rather than naming them spreads no value through telemetry.
                   ("policyLocks", FirmSettings.Settable.Keys.Append("templateLibrary").Append("libraries").Count(key
                       => Program.Settings.SourceOf(key) == SettingSource.Policy)),
                   ("firmSettings", Program.Settings.Firm is not null),
                   ("updateWaiting", updater.UpdateWaiting),
                   ("uncleanExit", uncleanExit),
               ]));

               // All the wiring above is synchronous, so an already completed task is enough.
               return Task.CompletedTask;
           })
           .Run<App>();
    }

    /// <summary>
    /// Opens what a launch link asks for: firm settings, the start page, the template library, or a new document from iManage Work; any other
    /// link shows that Create is running.
    /// </summary>
    internal static void OpenAskedFor(TrayIcon tray, string launch) => OpenAskedFor(tray, LaunchRequest.Parse(launch), launch);

    /// <summary>
    /// Any target not listed, including a link that parses to nothing known, only shows that the
    /// app is running.
    /// </summary>
    static void OpenAskedFor(TrayIcon tray, LaunchTarget target, string launch)
    {
        switch (target)
        {
            case LaunchTarget.GetStarted:
                tray.OpenSettings("start");
                return;
            case LaunchTarget.Settings:
                tray.OpenSettings(null);
                return;
            case LaunchTarget.TemplateLibrary:
                tray.OpenTemplateLibrary();
                return;
            case LaunchTarget.NewFromImanage:
                NewFromImanage(tray, launch);
                return;
            default:
                tray.ShowRunning();
                return;
        }
    }

    /// <summary>Offers a new document from a template for a link that iManage Work started, once the listener's sources exist.</summary>
    static void NewFromImanage(TrayIcon tray, string launch)
    {
        // Returns quietly, with no tray message, when the link can't be read or the sources are
        // not built yet.
        var link = ImanageStartLink.Read(launch);
        if (link is null || iManageSources is not { } sources)
        {
            return;
        }

        Log.Info($"New from template in iManage Work: id {link.Id}, type {link.Type}, workspace {link.WorkspaceId}, custom1 {link.Custom1}, " +
                 $"custom2 {link.Custom2}, problem {link.Problem}");
        // Resolves the link against the current matters. Only a resolved outcome carries a pending
        // start.
        var outcome = ImanageStart.Resolve(link, sources.Matters);
        if (outcome.Start is { } pending)
        {
            // The pending start is handed to sources.Starts.
            sources.Starts.Offer(pending);
        }
        else
        {
            Log.Warn("New from template in iManage Work: " + outcome.Message);
        }

        // Tracked for both outcomes. The tray then shows whether a start is waiting, with the
        // outcome's message.
        sources.Telemetry.Track(TelemetryEvent.Of("Imanage.NewFromTemplate", [("outcome", outcome.Outcome)]));
        tray.ShowStart(outcome.Start is not null, outcome.Message);
    }

    /// <summary>What was last running on this computer, recording this version in its place.</summary>
    static string? UpdateFrom(string version)
    {
        // The file holds the previous version. With "1.2.0" stored and "1.3.0" running, it writes
        // "1.3.0" and returns "1.2.0". Running the same version, or having no file, returns null.
        var path = Path.Combine(DataRoot, "last-version");
        try
        {
            var previous = File.Exists(path) ? File.ReadAllText(path).Trim() : null;
            File.WriteAllText(path, version);
            return previous is { Length: > 0 } && previous != version ? previous : null;
        }
        catch (IOException)
        {
            return null; // An exception here would keep Create from starting.
        }
    }
}
