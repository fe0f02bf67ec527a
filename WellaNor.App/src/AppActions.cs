/*
 * Carries out what the tray icon, the settings pages and Get started ask for. It signs in to and
 * out of each Microsoft 365 connection and each other source system, reads folders for migration,
 * builds support zips, and starts Word, the compare app and folder pickers. The first Microsoft
 * 365 connection is the primary one: roles, identity, organisation, place finding and migration
 * all go through it, while the other connections sign in and out through the tray. Work that
 * touches the tray or shows a window is sent to the WPF dispatcher, awaited with InvokeAsync or
 * queued with BeginInvoke. Explicit sign-in and sync both end in Synchronise, and a lock around
 * the in-flight task makes overlapping sign-in requests share one run.
 */
using System.Configuration;
using System.Diagnostics;
using System.IO;
using Lornetec.HttpListener.Create.Configuration;
using Lornetec.HttpListener.Create.Services;
using Lornetec.HttpListener.Create.Sources;
using Lornetec.HttpListener.Create.Telemetry;
using Lornetec.HttpListener.Create.Transport;
using Lornetec.Platform.Email;
using Lornetec.Utilities.NetStandard.Files;
using Microsoft.Graph;
using Microsoft.Win32;
using System.Collections;
using System.Security.Principal;
using System.Windows.Threading;
using Lornetec.Platform.Windows.Email;
using Application = System.Windows.Application;
using Task = System.Threading.Tasks.Task;

namespace WellaNor.App;

/// <summary>
/// What the tray icon, the settings pages, and Get started may do.
/// </summary>
sealed class AppActions(IReadOnlyList<CreateConnection> connections, string templatesRoot,
    Func<IReadOnlyList<ISystemConnection>>? systems = null)
    : IAppActions
{
    /// <summary>
    /// Logger for this class; in the code shown it only records a failure to start Word.
    /// </summary>
    static readonly log4net.ILog Log = log4net.LogManager.GetLogger(typeof(AppActions));

    /// <summary>
    /// Reads the first connection as the class is built, so the list must hold at least one
    /// connection or construction throws; the same object is what signIns[0].SignIn returns later.
    /// </summary>
    readonly M365SignIn signIn = connections[0].SignIn;
    readonly IReadOnlyList<CreateConnection> signIns = connections;
    /// <summary>
    /// With no factory given, this yields an empty list, so ISystems never returns null; the
    /// factory is called on each use, so the list it gives can change over time.
    /// </summary>
    readonly Func<IReadOnlyList<ISystemConnection>> others = systems ?? (() => []);
    readonly string templatesRoot = templatesRoot;

    /// <summary>
    /// Null until the Tray setter runs, which is why every tray call below uses a null-conditional
    /// and quietly does nothing without a tray.
    /// </summary>
    TrayIcon? tray;
    /// <summary>
    /// Guards inFlight, so SigningIn and SignInAsync see and replace it consistently across
    /// threads.
    /// </summary>
    readonly System.Threading.Lock signInLock = new();
    /// <summary>
    /// The task from the last SignInAsync call; it is reused while it is still running, so
    /// overlapping sign-ins share one sync.
    /// </summary>
    Task<SyncReport>? inFlight;

    /// <summary>The sources behind the catalogue, read by the support log.</summary>
    public CreateSources? Sources { get; set; }

    /// <summary>The template catalogue, read by the support log.</summary>
    public TemplateCatalogue? Templates { get; set; }

    /// <summary>The Microsoft 365 connections in Settings at start, against which
    /// <see cref="ConnectionsChanged"/> tells a change.</summary>
    readonly IReadOnlyList<FirmConnection> connectionsAtBoot = FirmMicrosoft365Connections.Of(Program.Settings.Firm);

    /// <summary>Where the documents Create makes go.</summary>
    readonly string documents = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                                             "WellaNor");

    /// <inheritdoc />
    public TrayIcon? Tray
    {
        get => tray;
        set
        {
            tray = value;
            // Assigning a tray subscribes to its Synced event, so tray syncs raise this class's
            // Synced through OnSynced.
            if (value != null) value.Synced += OnSynced;
        }
    }

    /// <summary>
    /// Re-raises the tray's event to whoever listens here; with no listeners it does nothing.
    /// </summary>
    void OnSynced() => Synced?.Invoke();

    /// <inheritdoc />
    public event Action? Synced;

    /// <inheritdoc />
    public LastSync? LastSync => tray?.LastSync;

    /// <inheritdoc />
    public async Task SignOutAsync(CancellationToken cancellationToken)
    {
        // Signs the primary account out first, then tells the tray on the UI thread, because the
        // tray is a WPF object.
        await signIn.SignOutAsync().ConfigureAwait(false);
        await Application.Current.Dispatcher.InvokeAsync(() => tray?.SignedOut());
    }

    /// <inheritdoc />
    public void Quit() => Application.Current.Dispatcher.BeginInvoke(new Action(() => tray?.Quit()));

    // -- Signing in to each connection in Settings --------------------------------

    /// <summary>The source systems other than Microsoft 365.</summary>
    IReadOnlyList<ISystemConnection> ISystems() => others();

    /// <summary>Your Microsoft 365 roles, or <see langword="null"/> when nobody is signed in.</summary>
    public IReadOnlyList<string>? Roles => signIn.Account is null ? null : signIn.Roles;

    /// <summary>Who is signed in to Microsoft 365, whether silently restored or just now.</summary>
    public string? SignedInId => signIn.Account is null ? null : signIn.AccountId;

    /// <summary>Who is signed in to the Microsoft 365 connection <paramref name="connection"/>
    /// names, and their roles there, or <see langword="null"/> where nobody is.</summary>
    public ConnectionIdentity? IdentityOn(string connection)
    {
        // The parameter is never null here, so this is a lookup by id, not the fallback to the
        // primary connection; an unknown id gives null.
        var sole = FromFormOf(connection);
        var account = sole?.SignIn;
        var name = account?.Account;
        // Null when the connection is unknown or nobody is signed in to it; otherwise the account
        // name, its id and its roles on that connection.
        return name is null ? null : new ConnectionIdentity(name, account!.AccountId, account.Roles);
    }

    /// <inheritdoc />
    public IReadOnlyList<ConnectionStatus> Connections
    {
        get
        {
            // Microsoft 365 connections come first, in the order they were given, each marked
            // "microsoft365" and carrying any approval link. The other systems follow with no
            // approval link and their own system name.
            var list = new List<ConnectionStatus>();
            list.AddRange(signIns.Select(connection => new ConnectionStatus(
                connection.Id, connection.Label, connection.SignIn.Account, connection.SignIn.Problem, connection.SignIn.ApprovalLink, "microsoft365")));
            list.AddRange(ISystems().Select(system => new ConnectionStatus(
                system.Id, system.Label, system.SignedInAs, system.Problem, null, system.System)));
            return list;
        }
    }

    /// <inheritdoc />
    public async Task<ConnectionStatus?> SignInToAsync(string connection, CancellationToken cancellationToken)
    {
        // Other systems are matched first, so an id shared with a Microsoft 365 connection signs
        // in to the system.
        var system = ISystems().FirstOrDefault(candidate => candidate.Id == connection);
        if (system != null)
        {
            await system.SignInAsync(cancellationToken).ConfigureAwait(false);
            // Reads the status fresh after the sign-in, so it shows the new account or problem; it
            // is null if the system no longer appears in the list.
            return Connections.FirstOrDefault(status => status.Id == system.Id);
        }
        var form = FromFormOf(connection);
        // An id that matches nothing returns null without trying any sign-in.
        if (form == null) return null;
        // The primary connection goes through SignInAsync, so it shares the in-flight task and
        // runs the tray's sync with start set.
        if (ReferenceEquals(form, signIns[0]))
            await SignInAsync(cancellationToken).ConfigureAwait(false);
        else
        {
            // Other connections sign in through the tray on the dispatcher; InvokeAsync yields a
            // dispatcher operation whose result is itself a task, so Unwrap waits for the tray's
            // sign-in to end. Without a tray this is a completed task.
            var signingIn = Application.Current.Dispatcher.InvokeAsync(
                () => tray?.SignInToAsync(form) ?? Task.CompletedTask);
            await signingIn.Task.Unwrap().ConfigureAwait(false);
        }
        // The status is read again after sign-in, so it reflects the outcome.
        return Connections.FirstOrDefault(status => status.Id == form.Id);
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<FoundPlace>> FindAsync(string kind, CancellationToken cancellationToken)
    {
        // This local hides the field of the same name but is the same object. Interactive sign-in
        // happens only when an account exists and no token for the finder's scopes comes silently;
        // with nobody signed in it goes straight to the finder.
        var signIn = this.signIns[0].SignIn;
        if (signIn.Account is not null && await signIn.TokenSilentAsync(FirmPlaceFinder.Scopes).ConfigureAwait(false) is null)
            await SignInAsync(cancellationToken).ConfigureAwait(false);
        return await new FirmPlaceFinder(this.signIns[0].Graph).FindAsync(kind, cancellationToken).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<FoundPlace>?> FirmLibrariesAsync(CancellationToken cancellationToken)
    {
        // Here the test is the other way round: interactive sign-in runs only when there is no
        // account and the silent token also fails.
        if (signIns[0].SignIn.Account is null
            && await signIns[0].SignIn.TokenSilentAsync(FirmPlaceFinder.Scopes).ConfigureAwait(false) is null)
            await SignInAsync(cancellationToken).ConfigureAwait(false);
        // The Graph client for the finder's scopes is passed straight to the library listing.
        return SharePointLibraryList.Libraries(
            await signIns[0].Graph.ClientAsync(FirmPlaceFinder.Scopes).ConfigureAwait(false), null);
    }

    /// <inheritdoc />
    public async Task<MigrationFiles> ReadForMigrationAsync(string location, CancellationToken cancellationToken)
    {
        // Trimming lets " imanage: " still select the iManage branch; the comparison also ignores
        // case.
        var link = location.Trim();

        // iManage is read as the partner signed into it; there is no Graph in its path.
        if (link.Equals("imanage:", StringComparison.OrdinalIgnoreCase))
        {
            // Uses the first iManage connection among the other systems. Without one, it throws a
            // message that tells the partner where to add it.
            var connection = ISystems().OfType<ImanageConnection>().FirstOrDefault()
                ?? throw new InvalidOperationException(
                    "Your firm has no iManage connection. Add one in Firm settings, Connections, then try again.");
            try
            {
                var folder = await connection.PickFolderAsync(null, cancellationToken).ConfigureAwait(false);
                // A cancelled folder picker gives null, which becomes empty migration files rather
                // than an error.
                return folder is null ? new MigrationFiles([], [])
                    : await DmsMigrationSource.FromImanageAsync(connection, folder, cancellationToken).ConfigureAwait(false);
            }
            catch (ImanageSignedOutException)
            {
                // The iManage exceptions are turned into InvalidOperationException with words for
                // the partner; a refusal keeps iManage's own message.
                throw new InvalidOperationException(
                    $"Sign in to {connection.Label} first, in Settings, Connections: Create reads the folder as your iManage account.");
            }
            catch (ImanageRefusedException refused)
            {
                throw new InvalidOperationException($"{connection.Label} did not let Create read that folder: {refused.Message}");
            }
        }

        // SharePoint is read through a Graph client, as the signed-in account.
        if (this.signIns[0].SignIn.Account is not null
            && await this.signIns[0].SignIn.TokenSilentAsync(Lornetec.Dms.SharePoint.Auth.SharePointScopes.Default).ConfigureAwait(false) is null)
            await SignInAsync(cancellationToken).ConfigureAwait(false);
        // A null Graph client means no usable sign-in, and that becomes an instruction to sign in
        // first. The using disposes the client once the folder has been read.
        using var graph = await this.signIns[0].Graph.ClientAsync(Lornetec.Dms.SharePoint.Auth.SharePointScopes.Default).ConfigureAwait(false)
            ?? throw new InvalidOperationException("Sign in to Microsoft 365 first, in Settings, Connections: Create reads the folder as your account.");
        return await SharePointMigrationSource.ReadAsync(graph, link, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Starts the compare app silently, where it is installed.</summary>
    public bool StartCompare()
    {
        // Without a registered handler for the lornetec: protocol, this returns false before
        // trying to start anything.
        using var command = Registry.ClassesRoot.OpenSubKey(@"lornetec\shell\open\command");
        // The registry key for the protocol's open command shows a handler exists; without it
        // nothing is started.
        if (command == null) return false;
        try
        {
            var start = new ProcessStartInfo("lornetec://silent") { UseShellExecute = true };
            // The URI is started through the shell, which hands it to the registered handler. The
            // process object is disposed at once because nothing waits on it, and a shell failure
            // is reported as false.
            Process.Start(start)?.Dispose();
            return true;
        }
        catch (System.ComponentModel.Win32Exception)
        {
            return false;
        }
    }

    /// <summary>Asks for a folder, starting at <paramref name="start"/> where it exists.</summary>
    public Task<string?> ChooseFolderAsync(string title, string start) =>
        Application.Current.Dispatcher.InvokeAsync(() =>
        {
            // Built inside the dispatcher call because the dialog must run on the UI thread. A
            // missing or empty start folder falls back to the user's Documents folder.
            var dialog = new OpenFolderDialog
            {
                Title = title,
                InitialDirectory = !string.IsNullOrEmpty(start) && Directory.Exists(start)
                    ? start
                    : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            };
            // ShowDialog returns a nullable bool, so both cancel and close give null rather than a
            // folder.
            return dialog.ShowDialog() == true ? dialog.FolderName : null;
        }).Task;

    /// <summary>The tenant and domain of the signed-in Microsoft 365 account.</summary>
    public FirmMyOrganisation? MyOrganisation
    {
        get
        {
            var account = signIn.Account;
            var tenant = account is null ? null : signIn.TenantId;
            // Needs both an account and a tenant; otherwise there is no organisation.
            if (account is null || tenant is null) return null;
            var parts = account.Split('@');
            return parts.Length == 2 ? new FirmMyOrganisation(tenant, parts[1], account) : null;
        }
    }

    /// <inheritdoc />
    public async Task<FirmSignIn> SignInToUnpublishedAsync(FirmConnection connection, CancellationToken cancellationToken)
    {
        // A folder connection has nothing to sign in to; the check is only whether this computer
        // reaches the path.
        if (connection.System == "folder")
            return await ReachFolderAsync(connection.Path, cancellationToken).ConfigureAwait(false);
        // Anything other than an iManage connection with a server address returns null.
        if (connection.System != "imanage" || string.IsNullOrWhiteSpace(connection.Server)) return null;
        // Normalises the hand-entered values: a blank client id becomes null, a blank label
        // becomes "iManage", and the server is trimmed.
        connection = connection with
        {
            ClientId = string.IsNullOrWhiteSpace(connection.ClientId) ? null : connection.ClientId.Trim(),
            Label = string.IsNullOrWhiteSpace(connection.Label) ? "iManage" : connection.Label.Trim(),
            Server = connection.Server.Trim(),
        };
        // The connection sitting in your settings already signs you in; the one you are
        // setting up by hand does the same. Save is a separate step.
        var imanage = ISystems().OfType<ImanageConnection>()
            .FirstOrDefault(known => SameServer(known.Server, connection.Server)
                && known.ClientId == (connection.ClientId ?? known.ClientId))
            ?? ImanageConnection.Unpublished(connection, ImanageTokenRoot());
        // The lookup above reuses a configured iManage connection on the same server, ignoring
        // case, surrounding spaces and trailing slashes, where a null client id matches any known
        // one. Only when none matches is an unsaved connection built, with its token cache under
        // ImanageTokenRoot.
        await imanage.SignInAsync(cancellationToken).ConfigureAwait(false);
        // No signed-in account after the attempt means failure; the connection's own problem is
        // used when it has one.
        if (imanage.SignedInAs is null) return new FirmSignIn { Problem = imanage.Problem ?? "Sign-in didn't finish. Try again." };
        try
        {
            // A blank library is passed as null. The survey's libraries, preferred library,
            // customer and findings are then copied into the result.
            var survey = await imanage.SurveyAsync(string.IsNullOrWhiteSpace(connection.Library) ? null : connection.Library.Trim(), cancellationToken).ConfigureAwait(false);
            return new FirmSignIn
            {
                SignedInAs = imanage.SignedInAs,
                Libraries = [.. survey.Libraries],
                PreferredLibrary = survey.Preferred,
                Library = survey.Library,
                Customer = survey.Customer,
                Found = survey.Found,
                Problem = survey.Problem,
            };
        }
        catch (ImanageRefusedException refused)
        {
            // A refusal during the survey still reports who signed in, so the partner sees the
            // sign-in worked but the read did not.
            return new FirmSignIn { SignedInAs = imanage.SignedInAs, Problem = refused.Message };
        }
    }

    /// <summary>An iManage connection as set up by hand, not yet saved.</summary>
    public IImanageWork? ImanageAsDrafted(FirmConnection connection)
    {
        // Uses the same normalisation as SignInToUnpublishedAsync but does not sign in; the caller
        // gets the unsaved connection itself.
        if (connection.System != "imanage" || string.IsNullOrWhiteSpace(connection.Server)) return null;
        return ImanageConnection.Unpublished(connection with
        {
            ClientId = string.IsNullOrWhiteSpace(connection.ClientId) ? null : connection.ClientId.Trim(),
            Label = string.IsNullOrWhiteSpace(connection.Label) ? "iManage" : connection.Label.Trim(),
            Server = connection.Server.Trim(),
        }, ImanageTokenRoot());
    }

    /// <summary>Whether this computer reaches the folder the partner gave.</summary>
    static async Task<FirmSignIn?> ReachFolderAsync(string path, CancellationToken cancellationToken)
    {
        // A blank path is reported as a problem rather than checked.
        if (string.IsNullOrWhiteSpace(path)) return new FirmSignIn { Problem = "Give the folder first." };

        // Directory.Exists can block on a network path, so it runs on the thread pool; the token
        // can only stop the task before it starts, not during the check.
        var reached = await Task.Run(() => Directory.Exists(path.Trim()), cancellationToken).ConfigureAwait(false);
        return reached
            ? new FirmSignIn { Found = $"This computer reaches {path.Trim()}." }
            : new FirmSignIn { Problem = $"This computer can't reach {path.Trim()}. Check the address, and that you can open it in File Explorer." };
    }

    /// <summary>Whether two server addresses name the same server.</summary>
    static bool SameServer(string first, string second) =>
        string.Equals(first.Trim().TrimEnd('/'), second.Trim().TrimEnd('/'), StringComparison.OrdinalIgnoreCase);

    /// <summary>Where the token cache of an iManage connection the partner has only set
    /// up (not yet saved) parks, so an abandoned sign-in leaves nothing in firm data.</summary>
    static string ImanageTokenRoot() => Path.Combine(Program.DataRoot, "imanage-tokens");

    /// <inheritdoc />
    public async Task SignOutOfAsync(string connection, CancellationToken cancellationToken)
    {
        // This mirrors SignInToAsync: other systems are matched first, and then the Microsoft 365
        // connections.
        var system = ISystems().FirstOrDefault(candidate => candidate.Id == connection);
        if (system != null)
        {
            await system.SignOutAsync(cancellationToken).ConfigureAwait(false);
            return;
        }
        var form = FromFormOf(connection);
        // An unknown id is ignored.
        if (form == null) return;
        if (ReferenceEquals(form, signIns[0]))
        {
            // The primary connection goes through SignOutAsync, which also tells the tray it is
            // signed out.
            await SignOutAsync(cancellationToken).ConfigureAwait(false);
            return;
        }
        await form.SignIn.SignOutAsync().ConfigureAwait(false);
        // Other connections sign out, and then the tray is told which one on the UI thread.
        await Application.Current.Dispatcher.InvokeAsync(() => tray?.SignedOutOf(form));
    }

    /// <summary>
    /// A null name means the primary connection. A name that matches no id gives null, which
    /// callers treat as unknown.
    /// </summary>
    CreateConnection? FromFormOf(string? connection) =>
        connection is { } named ? signIns.FirstOrDefault(candidate => candidate.Id == named) : signIns[0];

    /// <inheritdoc />
    public string? SignedInAs => signIn.Account;

    /// <inheritdoc />
    public string Channel => ConfigurationManager.AppSettings["ReleaseChannel"] ?? string.Empty;

    /// <inheritdoc />
    public string LogFolder => Path.Combine(Program.DataRoot, "logs");

    /// <inheritdoc />
    public bool StartWithWindows
    {
        // Both read and write go through the per-user registration, so the value shown is the
        // stored one.
        get => UserRegistrations.Current.StartsWithWindows;
        set => UserRegistrations.Current.SetStartWithWindows(value);
    }

    /// <inheritdoc />
    public bool StartWithWindowsForEveryone => UserRegistrations.Current.StartWithWindowsForEveryone;

    /// <inheritdoc />
    public async Task<string?> WhoIsSignedInAsync(CancellationToken cancellationToken) =>
        signIn.Account is null && await signIn.TokenSilentAsync(M365SignIn.SignInScopes).ConfigureAwait(false) is null
            ? null : signIn.Account;

    /// <inheritdoc />
    public bool SigningIn
    {
        // True while this class's own sign-in is running or while the tray reports its own
        // sign-in.
        get { using var _ = signInLock.EnterScope(); return inFlight is { IsCompleted: false } || (tray?.SigningIn ?? false); }
    }

    /// <inheritdoc />
    public Task<SyncReport> SignInAsync(CancellationToken cancellationToken)
    {
        // Holding the lock across the check and the assignment means two callers at the same time
        // get the same task instead of starting two syncs.
        using var _ = signInLock.EnterScope();
        if (inFlight == null || inFlight.IsCompleted)
            inFlight = Synchronise(tray => tray.SyncAsync(start: true));
        return inFlight;
    }

    /// <inheritdoc />
    public Task<SyncReport> SyncAsync(CancellationToken cancellationToken) =>
        // Explicit sign-in is this same call; there is only one sync path.
        Synchronise(tray => tray.SyncAsync(start: false));

    /// <inheritdoc />
    public void OpenFolder(string which) => Program.OpenFolder(which switch
    {
        "logs" => LogFolder,
        "templates" => templatesRoot,
        _ => Program.DataRoot,
    });

    /// <inheritdoc />
    public Task<string> ExportLogsAsync(CancellationToken cancellationToken) =>
        ExportLogsAsync(namesAndPaths: false, cancellationToken);

    /// <inheritdoc />
    public Task<string> ExportLogsAsync(bool namesAndPaths, CancellationToken cancellationToken)
    {
        // Support zips collect in a folder under the data root, which is created when absent.
        var support = Path.Combine(Program.DataRoot, "support");
        Directory.CreateDirectory(support);
        // The name carries the local time down to the second, formatted yyyyMMdd-HHmmss.
        var file = Path.Combine(support, $"wellanor-logs-{DateTime.Now:yyyyMMdd-HHmmss}.zip");
        // Records, for each setting shown, its value and where that value came from.
        var settings = CreateSettingsBindings.Shown.ToDictionary(key => key,
            key => new { value = Program.Settings.Get(key), from = Program.Settings.SourceOf(key).ToString() });

        var firm = Program.Settings.Firm;
        // The browser log path is added whether or not the file is there.
        var cefLog = Path.Combine(Path.GetTempPath(), "WellaNor", "cef.log");
        // The pane's recent errors and warnings, oldest first.
        var paneLog = Sources?.PaneLog.Entries ?? [];
        // The telemetry events sent recently, as kept by the telemetry service.
        var sent = AppTelemetry.Current.Recent;
        var files = new List<SupportZipFile>();
        // Each file in the log folder goes under logs/ in the zip; a missing log folder adds none.
        files.AddRange((Directory.Exists(LogFolder) ? Directory.EnumerateFiles(LogFolder) : []).Select(log =>
            new SupportZipFile($"logs/{Path.GetFileName(log)}", "the app's log", Path: log)));
        files.Add(new SupportZipFile("logs/cef.log", "the app window's browser log", Path: cefLog));
        // For the firm, only ids of connections and libraries go in, next to the version and
        // publish details.
        files.Add(new SupportZipFile("settings.json", "each setting in use and where it came from",
            Json: new
            {
                installed = CreateUpdater.InstalledVersion(), channel = Channel,
                ownerToolsAllowed = Program.Policy.OwnerToolsAllowed,
                automaticUpdates = Program.Policy.AutomaticUpdates,
                settings,
                firm = firm is { } defined ? new
                {
                    defined.Version, defined.PublishedBy, defined.PublishedAt,
                    connections = defined.Connections.Select(connection => connection.Id),
                    libraries = defined.Libraries.Select(library => library.Id),
                } : null,
            }));
        files.Add(new SupportZipFile("pane-log.json",
            "the Word pane's recent errors and warnings, oldest first",
            Json: paneLog));
        // Telemetry goes in exactly as it was sent.
        files.Add(new SupportZipFile("telemetry-sent.json",
            "Recently sent: the usage and error events this computer sent since Create started, newest first, exactly as sent",
            null, sent, false));
        // Unless names and paths are wanted, the user's, the firm's and the templates' are redacted.
        SupportRedactor? redactor = null;
        // With redaction on, the collected names include the user, machine and domain, the tenant
        // setting, the tenants of the firm connections, firm names, template and draft names, and
        // the accounts signed in to each connection and system.
        if (!namesAndPaths)
        {
            var systems = Sources?.Systems;
            var names = new List<string>
            {
                Environment.UserName,
                Environment.MachineName,
                Environment.UserDomainName,
                Program.Settings.Get("microsoft365.tenant"),
            };
            names.AddRange(firm?.Connections.Select(connection => connection.TenantId!) ?? []);
            names.AddRange(SupportZip.FirmNames(firm));
            var templateRoots = Templates?.Members.Select(member => member.Templates.Root) ?? [];
            // Drafts roots are known only when the sources expose systems: the shared drafts root
            // first, then each template member's own.
            IEnumerable<string> draftsRoots = systems is null
                ? []
                : [systems.DraftsRoot, .. (Templates?.Members.Select(member => systems.For(member).DraftsRoot) ?? [])];
            names.AddRange(SupportZip.TemplateNames(templateRoots, draftsRoots, Sources?.DraftTitles.All ?? []));
            names.AddRange(signIns.Select(connection => connection.SignIn.Account!));
            names.AddRange(ISystems().Select(system => system.SignedInAs!));
            // The redactor is built from the known names in the sources' systems plus every name
            // gathered above.
            redactor = new SupportRedactor(SupportZip.KnownNames(Sources?.Systems, names));
        }
        // The zip is written with the redactor, which stays null when names and paths are wanted.
        SupportZip.Write(file, files, redactor, CreateUpdater.InstalledVersion(), DateTimeOffset.Now);
        try
        {
            // Shows the new zip selected in Explorer. A failure to start Explorer is swallowed, so
            // the export still returns the path.
            Process.Start("explorer.exe", $"/select,\"{file}\"");
        }
        catch (Exception exception) when (exception is System.ComponentModel.Win32Exception
                                              or InvalidOperationException)
        {
        }
        // All the work above is synchronous; the path is wrapped in a completed task to match the
        // interface.
        return Task.FromResult(file);
    }

    /// <inheritdoc />
    public async Task<string> EmailLornetecAsync(string zip, string subject, string htmlBody)
    {
        // Where Outlook can take drafts, an EML draft to support is composed with the zip
        // attached.
        if (LornetecEmail.OutlookTakesDrafts())
        {
            var draft = new EmailDraft([new ExportTarget((FilePath)zip, FileName.Parse(zip))], subject, htmlBody,
                ["support@vendor.example"], new Dictionary<string, string>());
            var result = await new EmlEmailExporter().ComposeAsync(draft)
                .ConfigureAwait(false);
            // Returns one of three words: "draft" when the draft was made, otherwise "mailto" when
            // a mail link opened, and "saved" when neither worked and the zip is only on disk.
            if (result.Success)
                return "draft";
        }
        return LornetecEmail.OpenMailto(subject, zip) ? "mailto" : "saved";
    }

    /// <inheritdoc />
    public void RestartToUpdate() => Application.Current.Dispatcher.BeginInvoke(new Action(() => tray?.RestartToUpdate()));

    /// <inheritdoc />
    public bool ConnectionsChanged =>
        FirmMicrosoft365Connections.Changed(connectionsAtBoot, Program.Settings.Firm);

    /// <inheritdoc />
    public string? RestartWords => FirmMicrosoft365Connections.RestartWords(connectionsAtBoot, Program.Settings.Firm, "Restart WellaNor");

    /// <inheritdoc />
    public string RestartWordsForTray => FirmMicrosoft365Connections.RestartWords(connectionsAtBoot, Program.Settings.Firm, "Click to restart WellaNor")!;

    /// <inheritdoc />
    public void Restart() => Application.Current.Dispatcher.BeginInvoke(new Action(() => tray?.Restart()));

    /// <inheritdoc />
    public void OpenTemplateLibrary() => Application.Current.Dispatcher.BeginInvoke(new Action(() => tray?.OpenTemplateLibrary()));

    /// <inheritdoc />
    public void OpenInWord(string path)
    {
        // Opens the file with its associated application through the shell; the process object is
        // disposed at once.
        var start = new ProcessStartInfo(path) { UseShellExecute = true, Verb = "open" };
        Process.Start(start)?.Dispose();
    }

    /// <inheritdoc />
    public string MadeDocumentsFolder => documents;

    /// <inheritdoc />
    public void OpenWord()
    {
        // Starting Word goes through the shell. A failure is logged rather than thrown, so Get
        // started carries on.
        try
        {
            var start = new ProcessStartInfo("winword.exe") { UseShellExecute = true };
            Process.Start(start)?.Dispose();
        }
        catch (System.ComponentModel.Win32Exception ex)
        {
            Log.Warn("Word could not be started from Get started", ex);
        }
    }

    /// <inheritdoc />
    public IReadOnlyList<string> OpenWordDocuments()
    {
        // This local hides the documents field; it collects the full names of documents open in
        // every running Word instance.
        var documents = new List<string>();
        // Each COM object is released in a finally, so references are dropped even when reading
        // fails.
        foreach (var (_, instance) in WordInstances.Running())
        {
            try
            {
                // The Documents collection is released on its own after the loop, apart from each
                // document.
                var found = instance.Documents;
                try
                {
                    // COM enumeration hands out one reference per item.
                    foreach (Microsoft.Office.Interop.Word.Document document in found)
                    {
                        // Each document is released right after its name is read.
                        try { documents.Add(document.FullName); }
                        finally { System.Runtime.InteropServices.Marshal.ReleaseComObject(document); }
                    }
                }
                finally { System.Runtime.InteropServices.Marshal.ReleaseComObject(found); }
            }
            catch (System.Runtime.InteropServices.COMException) { /* Word went away while being read */ }
            finally { System.Runtime.InteropServices.Marshal.ReleaseComObject(instance); }
        }
        // A Word instance that goes away part way only stops its own names; names already read are
        // kept.
        return documents;
    }

    // -- The rest of the settings ----------------------------------------------

    /// <inheritdoc />
    public void OpenSettings(string? page = null) => Application.Current.Dispatcher
        .BeginInvoke(new Action(() => tray?.OpenSettings(page)));

    Task<SyncReport> Synchronise(Func<TrayIcon, Task<SyncReport>> sync)
    {
        // Takes the tray once, so the same tray gets the call even if Tray changes meanwhile.
        var current = Tray;
        // Without a tray there is nothing to sync; the result is an already completed
        // SyncReport.None, and the dispatcher is not touched.
        if (current is null) return Task.FromResult(SyncReport.None);

        // The tray's sync runs on the dispatcher.
        return Application.Current.Dispatcher.InvokeAsync(() => sync(current)).Task.Unwrap();
    }
}
