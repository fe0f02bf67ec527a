using Lornetec.HttpListener.Create.Configuration;

namespace Lornetec.HttpListener.Create.Services;

/// <summary>
/// What the UI's toolbar does - sign in, sync, open the folders, export logs - kept here
/// as plain data and method calls so the logic can be tested without a UI.
/// </summary>
public interface IAppActions
{
    /// <summary>Who is signed in, or null.</summary>
    string? SignedInAs { get; }

    /// <summary>The signed-in user's directory id, or null.</summary>
    string? SignedInId => null;

    /// <summary>The groups behind that identity, as the directory names them.</summary>
    IReadOnlyList<string>? Roles => null;

    /// <summary>
    /// The signed-in identity when no connection is named, otherwise null.
    /// </summary>
    ConnectionIdentity? IdentityOn(string? connection)
        => connection is null && SignedInAs is { } name
            ? new(name, SignedInId, Roles ?? [])
            : null;

    /// <summary>The channel the installation is on.</summary>
    string Channel { get; }

    /// <summary>The folder the logs are written to.</summary>
    string LogFolder { get; }

    /// <summary>Fetch who is signed in from the server, for the header.</summary>
    Task<string?> WhoIsSignedInAsync(CancellationToken cancellationToken);

    /// <summary>True while sign-in is running, so its button is locked against a second click.</summary>
    bool SigningIn { get; }

    /// <summary>Signs in.</summary>
    Task<SyncReport> SignInAsync(CancellationToken cancellationToken);

    /// <summary>Syncs.</summary>
    Task<SyncReport> SyncAsync(CancellationToken cancellationToken);

    /// <summary>Opens the named folder.</summary>
    void OpenFolder(string which);

    /// <summary>Opens the template library.</summary>
    void OpenTemplateLibrary();

    /// <summary>Exports the logs.</summary>
    Task<string> ExportLogsAsync(CancellationToken cancellationToken);

    /// <summary>Restarts to apply an update.</summary>
    void RestartToUpdate();

    /// <summary>The last sync, or null.</summary>
    LastSync? LastSync => null;

    /// <summary>Raised after a sync.</summary>
    event Action Synced { add { } remove { } }

    /// <summary>The connections and who is in on each - none for an install not yet set up.</summary>
    IReadOnlyList<ConnectionStatus> Connections => [];

    /// <summary>
    /// Signs in to the named connection; null where that is not supported.
    /// </summary>
    Task<ConnectionStatus?> SignInToAsync(string connection, CancellationToken cancellationToken)
        => Task.FromResult<ConnectionStatus?>(null);

    /// <summary>
    /// Signs in to the connection's unpublished authentication; null where that is not supported.
    /// </summary>
    Task<FirmSignIn?> SignInToUnpublishedAsync(FirmConnection connection, CancellationToken cancellationToken)
        => Task.FromResult<FirmSignIn?>(null);

    /// <summary>
    /// The firm's working copies in iManage Work for <paramref name="connection"/>, or null.
    /// </summary>
    IImanageWork? ImanageAsDrafted(FirmConnection? connection) => null;

    /// <summary>
    /// The picked identity's "My organisation" search, or null when there is nobody to search as.
    /// </summary>
    FirmMyOrganisation? MyOrganisation => null;

    /// <summary>Signs out of the named connection.</summary>
    Task SignOutOfAsync(string connection, CancellationToken cancellationToken) => Task.CompletedTask;

    /// <summary>Finds places of the given kind; none by default.</summary>
    Task<IReadOnlyList<FoundPlace>> FindAsync(string kind, CancellationToken cancellationToken)
        => Task.FromResult<IReadOnlyList<FoundPlace>>([]);

    /// <summary>The firm's libraries; none by default.</summary>
    Task<IReadOnlyList<FoundPlace>> FirmLibrariesAsync(CancellationToken cancellationToken)
        => Task.FromResult<IReadOnlyList<FoundPlace>>([]);

    /// <summary>Reads the templates at <paramref name="location"/> for migration.</summary>
    Task<MigrationFiles> ReadForMigrationAsync(string location, CancellationToken cancellationToken)
        => throw new InvalidOperationException("Bringing templates in from SharePoint or iManage needs the Lornetec Create app on your computer.");

    /// <summary>Starts a compare; false where that is not supported.</summary>
    bool StartCompare() => false;

    /// <summary>Whether the connections have changed.</summary>
    bool ConnectionsChanged => false;

    /// <summary>
    /// Null unless an implementation supplies it. This and every member here with a body is a
    /// default interface member. An implementer has to provide only the members without a body, and
    /// the defaults are reachable only through an IAppActions reference, not through the
    /// implementing class's own type. Among the defaults, Synced's accessors discard handlers, so a
    /// subscriber is never called. ReadForMigrationAsync throws on the call itself rather than
    /// returning a faulted task. The two-argument ExportLogsAsync ignores namesAndPaths and runs
    /// the one-argument overload.
    /// </summary>
    string? RestartWords => null;

    /// <summary>Restarts itself now.</summary>
    void Restart() { }

    /// <summary>Whether the installation starts with Windows.</summary>
    bool StartWithWindows { get; set; }

    /// <summary>Whether the install makes the login for every user on the machine.</summary>
    bool StartWithWindowsForEveryone => false;

    /// <summary>
    /// Null unless an implementation supplies it. None of the default members here reads it.
    /// </summary>
    string? MadeDocumentsFolder => null;

    /// <summary>Signs out.</summary>
    Task SignOutAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    /// <summary>Gives the chosen .docx to Word to open.</summary>
    void OpenInWord(string path) { }

    /// <summary>Opens Word.</summary>
    void OpenWord() { }

    /// <summary>The documents open in Word; none by default.</summary>
    IReadOnlyList<string> OpenWordDocuments() => [];

    /// <summary>Quits the installation outright - tray and all - rather than only the window.</summary>
    void Quit() { }

    /// <summary>Open a settings page (Setup, Security).</summary>
    void OpenSettings(string? page = null) { }

    /// <summary>Show the folder chooser; returns the folder chosen, or null.</summary>
    Task<string?> ChooseFolderAsync(string title, string? start) => Task.FromResult<string?>(null);

    /// <summary>Emails the zip to support with the subject and HTML body.</summary>
    Task<string?> EmailLornetecAsync(string zip, string subject, string htmlBody)
        => Task.FromResult<string?>(null);

    /// <summary>Exports the logs; <paramref name="namesAndPaths"/> says whether names and paths are kept.</summary>
    Task<string> ExportLogsAsync(bool namesAndPaths, CancellationToken cancellationToken)
        => ExportLogsAsync(cancellationToken);
}
