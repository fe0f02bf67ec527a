/*
 * Records for the places a form can send documents to, the status and identity of each connection,
 * and the last sync, plus ConnectionScopedApp, which wraps the shell's IAppActions for one
 * connection. The wrapper forwards most members straight to the wrapped instance. The exceptions
 * are the identity members, which are read through IdentityOn with the wrapper's own scope, and
 * WhoIsSignedInAsync, which answers from that scoped identity. LibraryOnMicrosoft365 is the
 * wrapper's own init-only value and is never passed through to the shell. The wrapper keeps no
 * state besides these two constructor values and that flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Lornetec.HttpListener.Create.Configuration;

namespace Lornetec.HttpListener.Create.Services;

/// <summary>
///  A folder, matter or library the form can send documents to, or a library the current
///  user reads.
/// </summary>
public sealed record FoundPlace(
    string Kind,
    string Label,
    string Detail,
    IReadOnlyDictionary<string, string> Settings,
    bool Home = false
)
{
    /// <summary>A library's Matters — the workspaces the form is adding to.</summary>
    public const string MatterList = "matterList";

    /// <summary>A library's templates — the workspaces the form reads from.</summary>
    public const string TemplateLibrary = "templateLibrary";
}

/// <summary>
///  How the connection to one document system went. One row per connection.
/// </summary>
public sealed record ConnectionStatus(
    string Id,
    string Label,
    string? SignedInAs,
    string? Problem,
    string? ApprovalLink,
    // The system this connection signs in to.
    string System = "microsoft365"
);

/// <summary>
///  Who the signed-in account is on one connection, and the roles it holds there.
/// </summary>
public sealed record ConnectionIdentity(
    string? SignedInAs,
    string? SignedInId,
    IReadOnlyList<string> Roles
);

/// <summary>
///  The shell's <see cref="IAppActions"/> with the signed-in identity narrowed to
///  one connection — the shape each library worker sees.
/// </summary>
public sealed class ConnectionScopedApp(IAppActions app, string scope) : IAppActions
{
    private IAppActions _app => app;

    private string _scope => scope;

    /// <summary>
    /// Nothing is cached: every read of SignedInAs, SignedInId or Roles calls IdentityOn again, so
    /// each one reflects the shell's current identity for the scope. When the shell returns null
    /// for the scope, all three come back null.
    /// </summary>
    private ConnectionIdentity? Identity => _app.IdentityOn(_scope);

    /// <summary>
    /// This is set when the wrapper is built and stays null unless the creator sets it. No shell
    /// value stands behind it.
    /// </summary>
    public bool? LibraryOnMicrosoft365 { get; init; }

    public string? SignedInAs => Identity?.SignedInAs;

    public string? SignedInId => Identity?.SignedInId;

    public IReadOnlyList<string>? Roles => Identity?.Roles;

    /// <summary>
    /// This uses the connection the caller passes, not the wrapper's scope, so a scoped worker can
    /// still look up the identity on any other connection.
    /// </summary>
    public ConnectionIdentity? IdentityOn(string connection) => _app.IdentityOn(connection);

    public string? Channel => _app.Channel;

    public string? LogFolder => _app.LogFolder;

    /// <summary>
    /// With a scope, the answer is the scoped SignedInAs wrapped in a finished task, and the shell
    /// is not called. Only a null scope falls back to the shell's own lookup.
    /// </summary>
    public Task<string?> WhoIsSignedInAsync(CancellationToken cancellationToken) =>
        _scope is not null ? Task.FromResult(SignedInAs) : _app.WhoIsSignedInAsync(cancellationToken);

    public bool SigningIn => _app.SigningIn;

    public Task<SyncReport> SignInAsync(CancellationToken cancellationToken) =>
        _app.SignInAsync(cancellationToken);

    public Task<SyncReport> SyncAsync(CancellationToken cancellationToken) =>
        _app.SyncAsync(cancellationToken);

    public void OpenFolder(string which) => _app.OpenFolder(which);

    public void OpenTemplateLibrary() => _app.OpenTemplateLibrary();

    public void OpenSettings(string? page = null) => _app.OpenSettings(page);

    public void OpenInWord(string path) => _app.OpenInWord(path);

    public string? MadeDocumentsFolder => _app.MadeDocumentsFolder;

    public void OpenWord() => _app.OpenWord();

    public IReadOnlyList<string> OpenWordDocuments() => _app.OpenWordDocuments();

    public Task<string?> ExportLogsAsync(CancellationToken cancellationToken) =>
        _app.ExportLogsAsync(cancellationToken);

    public Task<string?> EmailLornetecAsync(string zip, string subject, string htmlBody) =>
        _app.EmailLornetecAsync(zip, subject, htmlBody);

    public Task<string?> ExportLogsAsync(bool namesAndPaths, CancellationToken cancellationToken) =>
        _app.ExportLogsAsync(namesAndPaths, cancellationToken);

    public void RestartToUpdate() => _app.RestartToUpdate();

    public bool ConnectionsChanged => _app.ConnectionsChanged;

    public string? RestartWords => _app.RestartWords;

    public void Restart() => _app.Restart();

    /// <summary>
    /// The setter writes through to the shell, so setting this on any scoped wrapper changes the
    /// one shell-wide setting.
    /// </summary>
    public bool StartWithWindows
    {
        get => _app.StartWithWindows;
        set => _app.StartWithWindows = value;
    }

    public bool StartWithWindowsForEveryone => _app.StartWithWindowsForEveryone;

    public Task SignOutAsync(CancellationToken cancellationToken) =>
        _app.SignOutAsync(cancellationToken);

    public void Quit() => _app.Quit();

    public LastSync? LastSync => _app.LastSync;

    /// <summary>
    /// Handlers are added to and removed from the shell's own event. A handler added through one
    /// wrapper is therefore held by the shell, and it can be removed through the shell or through
    /// any wrapper on the same shell.
    /// </summary>
    public event Action Synced
    {
        add => _app.Synced += value;
        remove => _app.Synced -= value;
    }

    /// <summary>
    /// This list comes unfiltered from the shell and covers all connections, not just the scoped
    /// one.
    /// </summary>
    public IReadOnlyList<ConnectionStatus> Connections => _app.Connections;

    public Task<ConnectionStatus> SignInToAsync(string connection, CancellationToken cancellationToken) =>
        _app.SignInToAsync(connection, cancellationToken);

    public Task<FirmSignIn> SignInToUnpublishedAsync(
        Configuration.FirmConnection connection,
        CancellationToken cancellationToken
    ) => _app.SignInToUnpublishedAsync(connection, cancellationToken);

    public IImanageWork ImanageAsDrafted(Configuration.FirmConnection connection) =>
        _app.ImanageAsDrafted(connection);

    public FirmMyOrganisation MyOrganisation => _app.MyOrganisation;

    public Task SignOutOfAsync(string connection, CancellationToken cancellationToken) =>
        _app.SignOutOfAsync(connection, cancellationToken);

    /// <summary>
    /// Searches, library listings and migration reads are not narrowed to the scope. They run as
    /// the shell runs them.
    /// </summary>
    public Task<IReadOnlyList<FoundPlace>> FindAsync(
        string kind,
        CancellationToken cancellationToken
    ) => _app.FindAsync(kind, cancellationToken);

    public Task<IReadOnlyList<FoundPlace>> FirmLibrariesAsync(
        CancellationToken cancellationToken
    ) => _app.FirmLibrariesAsync(cancellationToken);

    public Task<MigrationFiles> ReadForMigrationAsync(
        string location,
        CancellationToken cancellationToken
    ) => _app.ReadForMigrationAsync(location, cancellationToken);
}

/// <summary>
///  The last sync and when it finished.
/// </summary>
public sealed record LastSync(SyncReport Report, DateTimeOffset At);
