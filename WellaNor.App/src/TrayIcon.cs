/*
 * Puts WellaNor in the Windows notification area and rebuilds its menu from current state each
 * time it opens, after a sync pass, after a sign-in and when update status changes. Sync requests
 * go through a SyncTurns queue into PassAsync: it signs in to the first connection, silently or
 * with a window, runs every connector, stores the result in LastSync and raises Synced. The
 * settings and template library windows host a Chromium browser whose page exchanges messages with
 * the bindings that Program supplies through BindSettings and BindLibrary. The flags and windows
 * held here are touched on the UI thread; BuildMenu moves itself onto the WPF dispatcher when
 * called from elsewhere.
 */
using System.Windows.Forms;
using CefSharp;
using CefSharp.WinForms;
using log4net;
using Lornetec.HttpListener.Create.Configuration;
using Lornetec.HttpListener.Create.Extensibility;
using Lornetec.HttpListener.Create.Models;
using Lornetec.HttpListener.Create.Services;
using Lornetec.HttpListener.Create.Telemetry;
using Lornetec.WebFrame.Abstractions.Transport;

namespace WellaNor.App;

/// <summary>
///     WellaNor in the notification area: its menu (sync, sign-in per Microsoft 365 connection,
///     updates, settings, template library, quit), its balloons, and the settings and template
///     library windows, whose pages reach the app through the bindings Program hands it.
///     Used on the UI thread only.
/// </summary>
internal sealed class TrayIcon : IDisposable
{
    private static readonly ILog Log = LogManager.GetLogger(typeof(TrayIcon));

    private readonly string? version;
    private readonly string? startProblem;
    private readonly Action quit;
    private readonly TemplateCatalogue catalogue;
    private readonly IReadOnlyList<CreateConnection> connections;
    private readonly ConnectorRegistry connectors;
    private readonly UpdateService updates;
    private readonly SyncTurns turns;
    private readonly NotifyIcon icon;
    /// <summary>
    /// Kept so that a second request raises the window that is already loaded instead of opening
    /// another.
    /// </summary>
    private CreateWindow? settings;
    private CreateWindow? library;

    public TrayIcon(string? version, string? startProblem, Action quit, TemplateCatalogue catalogue,
        IReadOnlyList<CreateConnection> connections, ConnectorRegistry connectors, CreateUpdater updater, UpdateService updates)
    {
        this.version = version;
        this.startProblem = startProblem;
        this.quit = quit;
        this.catalogue = catalogue;
        this.connections = connections;
        this.connectors = connectors;
        this.updates = updates;
        Updater = updater;
        // Every sync pass runs through this queue, which calls PassAsync with the interactive
        // flag.
        turns = new SyncTurns(PassAsync);
        icon = new NotifyIcon
        {
            Icon = System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath ?? Application.ExecutablePath),
            Text = "WellaNor",
            ContextMenuStrip = new ContextMenuStrip(),
            Visible = true,
        };
        // A strip with no items opens cancelled; it has them once built.
        icon.ContextMenuStrip.Opening += (_, opening) =>
        {
            BuildMenu();
            opening.Cancel = false;
        };
        // Double-clicking opens settings at its default page.
        icon.DoubleClick += (_, _) => OpenSettings(null);
        // The menu is rebuilt so the update entries match the new status.
        updates.Changed += _ => BuildMenu();
        // A start problem gets a warning balloon once, here, and a disabled line in every menu
        // built afterwards.
        if (startProblem is not null) Balloon(startProblem, ToolTipIcon.Warning);
    }

    public ICreateTelemetry Telemetry { get; set; } = NoTelemetry.Instance;

    /// <summary>Why the template library is refused to this user on this computer; null lets it open.</summary>
    public Func<CreateError?>? OwnerToolsRefusal { get; set; }

    /// <summary>The words asking for a restart after the firm's connections changed; null when none is needed.</summary>
    public Func<string?>? RestartWords { get; set; }

    /// <summary>
    /// Each factory gets the new window's transport; if its result is IDisposable, it is disposed
    /// when the window closes.
    /// </summary>
    public Func<TransportHost, object>? BindSettings { get; set; }
    public Func<TransportHost, object>? BindLibrary { get; set; }

    public CreateUpdater Updater { get; }

    /// <summary>
    /// Null until the first pass finishes, and again after SignedOut.
    /// </summary>
    public LastSync? LastSync { get; private set; }

    /// <summary>True while a sign-in this tray started is open.</summary>
    public bool SigningIn { get; private set; }

    /// <summary>Raised after each sync pass.</summary>
    public event Action? Synced;

    /// <summary>
    ///     A sync: signing in first with a window when <paramref name="start" /> (the user asked), else
    ///     only silently. Passes run one after another; a silent one waiting shares the pass ahead.
    /// </summary>
    public async Task<SyncReport> SyncAsync(bool start)
    {
        // Returns SyncReport.None if no pass has stored a LastSync.
        await turns.RunAsync(start);
        return LastSync?.Report ?? SyncReport.None;
    }

    public Task SyncOnStartAsync() => SyncAsync(start: false);

    private async Task PassAsync(bool interactive)
    {
        // Requires at least one connection; the first one is the primary, whose account decides
        // what the connectors may do.
        var primary = connections[0].SignIn;
        // This is true only during an interactive sign-in, and the finally block clears it even if
        // the token call throws.
        SigningIn = interactive;
        try
        {
            // The menu strip's window handle is passed as the owner of the sign-in window.
            if (interactive) await primary.TokenInteractiveAsync(M365SignIn.SignInScopes, icon.ContextMenuStrip!.Handle);
            else await primary.TokenSilentAsync(M365SignIn.SignInScopes);
        }
        finally
        {
            SigningIn = false;
        }

        // The connectors run whether or not sign-in produced an account; the context tells them
        // which case applies.
        var outcomes = await connectors.SyncAsync(new ConnectorContext(primary.Account is not null), CancellationToken.None);
        LastSync = new LastSync(SyncReport.From(primary.Account, outcomes), DateTimeOffset.Now);
        Log.Info($"Sync: {LastSync.Report.Describe(interactive)}");
        // Only passes the user started show a balloon; silent passes are only logged.
        if (interactive) Balloon(LastSync.Report.Describe(true), LastSync.Report.Succeeded ? ToolTipIcon.Info : ToolTipIcon.Warning);
        BuildMenu();
        Synced?.Invoke();
    }

    /// <summary>Signs in to one of the other Microsoft 365 connections, with a window.</summary>
    public async Task SignInToAsync(CreateConnection connection)
    {
        SigningIn = true;
        try
        {
            await connection.SignIn.TokenInteractiveAsync(M365SignIn.SignInScopes, icon.ContextMenuStrip!.Handle);
        }
        finally
        {
            SigningIn = false;
        }
        // A problem reported by the sign-in is shown as a warning balloon.
        if (connection.SignIn.Problem is { } problem) Balloon(problem, ToolTipIcon.Warning);
        BuildMenu();
    }

    public void SignedOut()
    {
        LastSync = null;
        BuildMenu();
    }

    /// <summary>
    /// Only rebuilds the menu; unlike SignedOut, it keeps LastSync, because that describes the
    /// primary connection's syncs.
    /// </summary>
    public void SignedOutOf(CreateConnection connection) => BuildMenu();

    public async Task CheckForUpdateAsync()
    {
        try
        {
            // Network, I/O and invalid-operation failures are logged and swallowed; a balloon
            // appears only when the check reports Ready.
            var status = await updates.CheckAsync();
            if (status.Stage == UpdateStage.Ready)
                Balloon($"WellaNor {status.AvailableVersion} is ready. Restart WellaNor to use it.", ToolTipIcon.Info);
        }
        catch (Exception e) when (e is HttpRequestException or IOException or InvalidOperationException)
        {
            Log.Warn("Checking for an update failed", e);
        }
    }

    public void Quit() => quit();

    public void Restart()
    {
        // The flag is set before quit runs, so whatever quit ends can already see it.
        Program.RestartAfterExit = true;
        quit();
    }

    public void RestartToUpdate()
    {
        Program.RestartForUpdate = true;
        quit();
    }

    /// <summary>
    /// When there was a start problem, it is repeated as a warning instead of the running message.
    /// </summary>
    public void ShowRunning() =>
        Balloon(startProblem ?? $"WellaNor {version} is running. Its menu is here.", startProblem is null ? ToolTipIcon.Info : ToolTipIcon.Warning);

    /// <summary>What came of a new document asked for from iManage Work.</summary>
    public void ShowStart(bool offered, string message) =>
        Balloon(message, offered ? ToolTipIcon.Info : ToolTipIcon.Warning);

    public void OpenSettings(string? page)
    {
        var address = "createapp://app/settings/" + (page is null ? "" : "#" + page);
        // An already loaded window is only raised, and the requested page is not applied to it.
        if (settings is { IsLoaded: true } open)
        {
            open.BringForward();
            return;
        }
        settings = Open(address, "WellaNor settings", BindSettings);
    }

    public void OpenTemplateLibrary()
    {
        // The refusal is checked on every request, before an already open library window would be
        // raised.
        if (OwnerToolsRefusal?.Invoke() is { } refused)
        {
            Balloon(refused.Message, ToolTipIcon.Warning);
            return;
        }
        if (library is { IsLoaded: true } open)
        {
            open.BringForward();
            return;
        }
        library = Open("createapp://app/template-library/", "WellaNor template library", BindLibrary);
    }

    /// <summary>A window showing the page, its messages carried by a transport the bindings answer on.</summary>
    private static CreateWindow Open(string address, string title, Func<TransportHost, object>? bind)
    {
        var browser = new ChromiumWebBrowser(address);
        // Messages from the bindings reach the page by calling window.lornetecBridge.receive with
        // the message text.
        var transport = new TransportHost(message => browser.ExecuteScriptAsync("window.lornetecBridge.receive", message));
        var bindings = bind?.Invoke(transport);
        // Page messages go to the transport without being awaited; a null message arrives as an
        // empty string.
        browser.JavascriptMessageReceived += (_, received) => _ = transport.ReceiveAsync(received.Message?.ToString() ?? "");
        // A borderless Form that is not top level holds the browser, so CreateWindow can embed it.
        var frame = new Form { FormBorderStyle = FormBorderStyle.None, TopLevel = false };
        frame.Controls.Add(browser);
        browser.Dock = DockStyle.Fill;
        var window = new CreateWindow(frame, title, 1200, 800);
        // When the window closes, it disposes the bindings, the browser and the frame.
        window.Closed += (_, _) =>
        {
            (bindings as IDisposable)?.Dispose();
            browser.Dispose();
            frame.Dispose();
        };
        window.Show();
        return window;
    }

    private void BuildMenu()
    {
        // Updates (and callers off the UI thread) rebuild it on the dispatcher.
        var ui = System.Windows.Application.Current.Dispatcher;
        // Update events may arrive off the UI thread, so the rebuild is posted to the dispatcher
        // and this call returns.
        if (!ui.CheckAccess())
        {
            ui.BeginInvoke(new Action(BuildMenu));
            return;
        }
        var menu = icon.ContextMenuStrip!;
        // The menu is rebuilt from scratch each time, so removed entries never linger.
        menu.Items.Clear();
        menu.Items.Add(new ToolStripMenuItem($"WellaNor {version}") { Enabled = false });
        if (startProblem is not null) menu.Items.Add(new ToolStripMenuItem(startProblem) { Enabled = false });
        // The restart entry appears only when RestartWords returns text.
        if (RestartWords?.Invoke() is { } words) menu.Items.Add(words, null, (_, _) => Restart());
        menu.Items.Add(new ToolStripSeparator());

        // A signed-in connection shows as a disabled line with its account; otherwise it offers
        // sign-in.
        foreach (var connection in connections)
        {
            var signIn = connection.SignIn;
            if (signIn.Account is { } account)
                menu.Items.Add(new ToolStripMenuItem($"{signIn.Label}: {account}") { Enabled = false });
            else
                menu.Items.Add($"Sign in to {signIn.Label}…", null, (_, _) =>
                    _ = ReferenceEquals(connection, connections[0]) ? SyncAsync(start: true) : SignInToAsync(connection));
        }
        // Sync now is silent, so it never opens a sign-in window.
        menu.Items.Add("Sync now", null, (_, _) => _ = SyncAsync(start: false));
        if (LastSync is { } last)
            menu.Items.Add(new ToolStripMenuItem($"Last synced {last.At.LocalDateTime:t}") { Enabled = false });
        menu.Items.Add(new ToolStripSeparator());

        menu.Items.Add("Settings", null, (_, _) => OpenSettings(null));
        menu.Items.Add("Template library", null, (_, _) => OpenTemplateLibrary());
        menu.Items.Add("Open the templates folder", null, (_, _) => Program.OpenFolder(catalogue.Root));
        menu.Items.Add(new ToolStripSeparator());

        // A waiting or ready update replaces the check entry; if neither applies and CanUpdate is
        // false, no update entry appears.
        if (Updater.UpdateWaiting || updates.Status.Stage == UpdateStage.Ready)
            menu.Items.Add("Restart to update", null, (_, _) => RestartToUpdate());
        else if (Updater.CanUpdate)
            menu.Items.Add("Check for updates", null, (_, _) => _ = CheckForUpdateAsync());
        menu.Items.Add("Quit", null, (_, _) => Quit());
    }

    /// <summary>
    /// The balloon is shown for 5000 milliseconds.
    /// </summary>
    private void Balloon(string text, ToolTipIcon kind) => icon.ShowBalloonTip(5000, "WellaNor", text, kind);

    public void Dispose()
    {
        // The icon is hidden before it is disposed, which takes it out of the notification area.
        icon.Visible = false;
        icon.ContextMenuStrip?.Dispose();
        icon.Dispose();
    }
}
