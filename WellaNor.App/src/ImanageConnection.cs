/*
 * Connects the app to iManage, one instance per configured firm connection: it signs in through a
 * login sheet, keeps OAuth tokens through a token manager and store, and carries the document,
 * folder, workspace, class and library calls. Server calls first get an access token from the
 * manager. The Task-returning REST calls run inside WithValidTokenAsync, which renews the token
 * and retries once when the call throws UnauthorizedAccessException, while the response-style
 * calls turn an ImanageFailure into an ImanageRefusedException worded by RefusedWords. CheckAsync
 * and SurveyAsync fill SignedInAs and Problem for the status screen by listing libraries and
 * matching configured names by id or database. Connections made by All share one store, token
 * manager and REST client, with token state keyed by server and client id.
 */
using System.Collections.Immutable;
using System.Globalization;
using System.Text.Json;
using Lornetec.Dms.Imanage;
using Lornetec.Dms.Imanage.Adapters;
using Lornetec.Dms.Imanage.Auth;
using Lornetec.Dms.Imanage.Config;
using Lornetec.Dms.Imanage.Rest;
using Lornetec.Dms.Imanage.Tools;
using Lornetec.Dms.Windows.Imanage;
using Lornetec.HttpListener.Create.Configuration;
using Lornetec.HttpListener.Create.Services;
using Lornetec.HttpListener.Create.Telemetry;
using Lornetec.WPF;

namespace WellaNor.App;

/// <summary>
/// The firm's iManage connection: sign it in, refresh its token, take it apart for the status screen, and
/// carry the document and workspace calls the listener makes against it.
/// </summary>
internal sealed partial class ImanageConnection : ISystemConnection, IImanageWork
{
    private static readonly log4net.ILog _log = AppLog.Create(typeof(ImanageConnection));
    /// <summary>
    /// The OAuth client signs in, the manager hands out and refreshes access tokens by server and
    /// client id, and the store is asked for a refresh token by GetValidAccessTokenAsync to tell a
    /// signed-out account from an unreachable server.
    /// </summary>
    private readonly IImanageOAuthClient _oauth;
    private readonly IImanageTokenManager _tokens;
    private readonly IImanageTokenStore _store;
    private readonly ImanageRestClient _rest;
    private readonly string _id;
    private readonly string _label;
    private readonly string _server;
    private readonly string _library;
    /// <summary>
    /// The configured library set; when it is non-null the single _library is stored empty and the
    /// set drives Access and LoadAccountAsync.
    /// </summary>
    private readonly IReadOnlyList<string> _libraries;
    private readonly string _folder;
    /// <summary>
    /// Holds the OAuth client id; together with _server it is the key passed to every token call.
    /// </summary>
    private readonly string _config;
    /// <summary>
    /// Library listing cached by ResolveLibraryAsync; it is only stored when non-empty, so an empty
    /// listing is asked for again on the next resolve.
    /// </summary>
    private IReadOnlyList<LibraryInfo>? _listedLibraries;
    private string? _account;
    /// <summary>
    /// Shared by every connection and built once in the static constructor with the picker
    /// captions.
    /// </summary>
    private static readonly CefImanageDialogTools _dialogTools;
    /// <summary>
    /// Starts as NoTelemetry.Instance so Refused can report through Telemetry before anything
    /// assigns a real one.
    /// </summary>
    private static ICreateTelemetry? _telemetry;

    internal ImanageConnection(FirmConnection connection, IImanageOAuthClient oauth, IImanageTokenManager tokens, IImanageTokenStore store, ImanageRestClient rest)
    {
        _id = connection.Id;
        // The label falls back to the id so user messages built from Label have a name to show.
        _label = connection.Label ?? connection.Id;
        // A trailing slash is trimmed so WebLink can append its path with a single slash.
        _server = connection.Server.TrimEnd('/');
        // A configured set wins over a single library: with Libraries present the single Library
        // is ignored and stored as empty, and a missing Library is also stored as empty rather
        // than null.
        _library = connection.Libraries is null ? (connection.Library ?? string.Empty) : string.Empty;
        _libraries = connection.Libraries;
        _folder = connection.Folder;
        // With no client id configured the default configuration's client id is used, and that
        // value then keys the tokens.
        _config = connection.ClientId ?? new DefaultImanageConfig().ClientId;
        _oauth = oauth;
        _tokens = tokens;
        _store = store;
        _rest = rest;
    }

    /// <summary>
    /// The firm's iManage connections — usually one, sometimes several — each on its own server or
    /// client, sharing one token store under the given folder.
    /// </summary>
    public static IReadOnlyList<ImanageConnection> All(FirmSettingsDocument? firm, string tokensFolder)
    {
        // Only iManage connections with a non-empty server are kept; a null firm document or no
        // matches gives an empty list.
        List<FirmConnection> connections = (firm?.Connections ?? Array.Empty<FirmConnection>()).Where(c => c.System == FirmSystems.Imanage && c.Server?.Length > 0).ToList();
        if (connections.Count == 0) { return Array.Empty<ImanageConnection>(); }
        // One verification client for the lot, never a browser of their own.
        ImanageOAuthClient verify = new(null, null, null, null);
        // One store under tokensFolder, one token manager and one REST client serve every
        // connection built here, so tokens are shared per server and client id rather than per
        // instance.
        DpapiImanageTokenStore store = new(new ImanageTokenStorePathProvider(tokensFolder));
        ImanageTokenManager tokens = new(store, verify);
        ImanageRestClient rest = new();
        List<ImanageConnection> wanted = new();
        wanted.AddRange(connections.Select(connection => new ImanageConnection(connection, verify, tokens, store, rest)));
        return wanted;
    }

    /// <summary>
    /// A connection built on its own for the one firm connection given, signed in or not.
    /// </summary>
    public static ImanageConnection? Unpublished(FirmConnection connection, string tokensFolder)
    {
        // Unlike All, each call builds its own verification client, store, manager and REST
        // client, pointed at the same tokensFolder.
        ImanageOAuthClient verify = new(null, null, null, null);
        DpapiImanageTokenStore store = new(new ImanageTokenStorePathProvider(tokensFolder));
        return new ImanageConnection(connection, verify, new ImanageTokenManager(store, verify), store, new ImanageRestClient());
    }

    public string Id => _id;
    public string Label => _label;
    public string System => "imanage";
    public string Server => _server;
    public string Library => _library;
    /// <summary>The configured libraries, comma-separated; null when none are configured.</summary>
    public string? LibrarySet => _libraries is null ? null : string.Join(',', _libraries);
    public string Folder => _folder;
    public string ClientId => _config;
    /// <summary>
    /// Read by the status screen; written by CheckAsync, LoadAccountAsync, SignOutAsync,
    /// ListLibrariesAsync and GetValidAccessTokenAsync.
    /// </summary>
    public string? SignedInAs { get; private set; }
    public string? Problem { get; private set; }

    /// <summary>
    /// Sign-in runs in FirmLoginSheet, handed this connection's server, client id, token manager
    /// and OAuth client, the same ones the later calls read tokens through.
    /// </summary>
    public Task SignInAsync(CancellationToken cancellationToken) =>
        FirmLoginSheet.StartAsync(System, Label, _server, _config, _tokens, _oauth, cancellationToken);

    // Signing out is signing out in fact, not just on screen: dropping this client's tokens, and its
    // account, is the sign-out the rest of the app takes for granted.
    public Task SignOutAsync(CancellationToken cancellationToken)
    {
        // Clearing by server and client id also clears it for any other connection sharing the
        // manager with the same pair.
        _tokens.ClearTokenState(_server, _config);
        SignedInAs = null;
        Problem = null;
        return Task.CompletedTask;
    }

    // Same question the status screen asked at start-up: the stored refresh token, refreshed.
    public async Task CheckAsync(CancellationToken cancellationToken)
    {
        string token;
        try
        {
            // Any failure short of cancellation means no usable token: both fields are cleared,
            // which reads as signed out with no problem to report.
            token = await _tokens.GetValidAccessTokenAsync(_server, _config, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            Problem = null;
            SignedInAs = null;
            return;
        }
        // A token is in hand, so account and libraries are read; an UnauthorizedAccessException
        // from the library listing is not caught here and reaches the caller.
        await LoadAccountAsync(token, cancellationToken);
    }

    /// <summary>
    /// Fetches the account and the library list with the one token, and reports what the account can't see.
    /// </summary>
    private async Task LoadAccountAsync(string token, CancellationToken cancellationToken)
    {
        // Captured before any call so a later renewal can check, through StillOurs, that no other
        // call has already replaced these tokens.
        ImanageTokens access = _tokens.CurrentTokens(_server, _config)!;
        (IReadOnlyList<LibraryInfo> listed, string? reach) = await ListLibrariesAsync(token, cancellationToken);
        // A configured set skips the direct lookup; a single library is looked up on its own,
        // giving empty when the server finds nothing.
        string found = _libraries is null ? await LookUpLibraryAsync(token, _library, cancellationToken) : string.Empty;
        // The CantSee wording is chosen only when a single non-empty library is configured,
        // matches no listed library by id or database, was not found by the direct lookup and the
        // listing gave no reach value; otherwise Problem is the Access note, null when every named
        // library is visible. Example: Library "DOCS", listed "A" and "B", no lookup hit: the
        // message names DOCS and lists A, B.
        Problem = Identify(listed, _library) is null && _libraries is null && reach is null && found.Length == 0 && _library.Length > 0 ? ImanageConnection.CantSee(_library, listed.Select(l => l.Id).ToList()) : ImanageConnection.Access(listed, _library, _libraries).Note;
        // When the listing reported an account alongside, it becomes SignedInAs and the account
        // call is skipped.
        if (reach is not null)
        {
            SignedInAs = reach;
            return;
        }
        // A turned-away account read renews the tokens but does not read again, so SignedInAs
        // stays null and takes the placeholder text below.
        try { SignedInAs = await _rest.AccountIdAsync(_server, _config, token, cancellationToken); }
        catch (UnauthorizedAccessException) { await _tokens.RefreshFreshAsync(_server, _config, shouldReplace: StillOurs(access), cancellationToken); }
        SignedInAs ??= "Signed in (unable to retrieve user id)";
    }

    /// <summary>
    /// With no visible library at all the user is told none can be seen; otherwise the visible ids
    /// are listed, comma-separated, so one can be picked.
    /// </summary>
    internal static string CantSee(string library, IReadOnlyList<string> libraries) =>
        libraries.Count == 0 ? "Your iManage account can't see the " + library + " library, or any other. Ask your iManage admin for access." : $"Your iManage account can't see the {library} library. You can see: {string.Join(", ", libraries)}. Ask your iManage admin for access, or pick one you can see.";

    internal static string? Identify(IReadOnlyList<LibraryInfo> libraries, string? library)
    {
        // Id matches win over database matches, both case-insensitive, and the id is returned
        // either way. Example: listed {Id "ACTIVE", Database "DOCS"}; Identify(listed, "docs")
        // gives "ACTIVE". A null name, or one matching neither, gives null.
        return library is null ? null : libraries.FirstOrDefault(l => l.Id.Equals(library, StringComparison.OrdinalIgnoreCase))?.Id ?? libraries.FirstOrDefault(l => l.Database.Equals(library, StringComparison.OrdinalIgnoreCase))?.Id;
    }

    /// <summary>Every library the account can reach, with the account the gateway reports alongside.</summary>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Design", "CA1031:Do not catch general exception types", Justification = "Carried over from the v1 Office add-in")]
    private async Task<(IReadOnlyList<LibraryInfo> Libraries, string? Reason)> ListLibrariesAsync(string token, CancellationToken cancellationToken)
    {
        IReadOnlyList<LibraryInfo> listed;
        (IReadOnlyList<LibraryInfo> Listed, string? Reach) crawled;
        // Failures other than 401 and cancellation record their message in Problem and are
        // rethrown as UnauthorizedAccessException, so callers see one exception type for a failed
        // listing.
        try { crawled = await _rest.LibrariesAsync(_server, _config, token, cancellationToken); }
        catch (UnauthorizedAccessException) { throw; }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) { Problem = "Sign-in problem: " + ex.Message; throw new UnauthorizedAccessException("iManage sign-in failed", ex); }
        listed = crawled.Listed;
        return (listed, crawled.Reach);
    }

    /// <summary>
    /// The named library, looked up on its own; empty when it can't be found.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Design", "CA1031:Do not catch general exception types", Justification = "Reaching a library is detail rather than a problem in its own right")]
    private async Task<string> LookUpLibraryAsync(string token, string library, CancellationToken cancellationToken) => await _rest.LibraryIdAsync(_server, _config, token, library, cancellationToken) ?? string.Empty;

    /// <summary>
    /// Renewal is left to WithValidTokenAsync: 401 and cancellation pass the filter, while any
    /// other failure becomes an access result with a null library list and the exception's message.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Design", "CA1031:Do not catch general exception types", Justification = "Carried over from the v1 Office add-in")]
    public Task<ImanageAccess> AccessAsync(CancellationToken cancellationToken) =>
        WithValidTokenAsync(async (token, ct) =>
        {
            try
            {
                (IReadOnlyList<LibraryInfo> listed, string? _) = await _rest.LibrariesAsync(_server, _config, token, cancellationToken);
                return ImanageConnection.Access(listed, _library, _libraries);
            }
            catch (Exception ex) when (ex is not (OperationCanceledException or UnauthorizedAccessException)) { return new ImanageAccess(null!, ex.Message); }
        }, cancellationToken);

    /// <summary>
    /// Works from the listing alone, with no server calls: it turns configured names into visible
    /// library ids, and for named libraries the account can't see, explains in Note, keeps the
    /// missing names in Unseen and every visible id in Seen.
    /// </summary>
    internal static ImanageAccess Access(IReadOnlyList<LibraryInfo> listed, string? library, IReadOnlyList<string>? set)
    {
        // Wanted names: the set when it has entries, else the single library when non-empty, else
        // "*" standing for any visible library.
        IReadOnlyList<string> wanted = set is { Count: > 0 } ? set : library is { Length: > 0 } ? new[] { library } : new[] { "*" };
        // No library listed at all: pass on what was named, if anything.
        if (listed.Count == 0) { return new ImanageAccess(wanted.Contains("*") ? library is { Length: > 0 } ? new[] { library } : null! : wanted, null); }
        // Only ids are collected; database names are only used for matching through Identify.
        List<string> own = new(); own.AddRange(listed.Select(l => l.Id));
        IReadOnlyList<string> usable = own;
        // With "*" wanted, every listed id is both the usable and the seen set, and no note is
        // given.
        if (wanted.Contains("*")) { return new ImanageAccess(usable, null, Seen: usable); }
        // The named libraries the account can see, by id or by database.
        List<string> libraries = new(); libraries.AddRange(wanted.Select(n => Identify(listed, n)).OfType<string>().Distinct(StringComparer.OrdinalIgnoreCase));
        // A name is still needed when it matches no listed id or database; matched names become
        // ids, de-duplicated case-insensitively, so naming a library by id and by database yields
        // it once. Example: set ["A","B"], listed only A: libraries ["A"], stillNeeded ["B"].
        List<string> stillNeeded = wanted.Where(n => Identify(listed, n) is null).ToList();
        // Every name matched: the ids are used with no note.
        if (stillNeeded.Count == 0) { return new ImanageAccess(libraries, null, Seen: usable); }
        // Named, and not all there: whatever the account can't see is left out, with the libraries that
        // are there or, failing those, every library the account can see.
        string reason = "Your firm's iManage set-up names the " + JoinNamed(stillNeeded) + ", which your iManage account can't see";
        // Some matched: only those ids are used and the note says the missing ones' matters are
        // left out; none matched: every visible library is used instead and listed in the note.
        // Example continued: the note names "the B library" and says "its matters are left out".
        return libraries.Count > 0
            ? new ImanageAccess(libraries, null, Note: reason + ", so " + (stillNeeded.Count == 1 ? "its" : "their") + " matters are left out. Tell your Create administrator.", Unseen: stillNeeded, Seen: usable)
            : new ImanageAccess(usable, null, Note: reason + ", so your matters may include other libraries you can see (" + string.Join(", ", own) + "). Tell your Create administrator.", Unseen: stillNeeded, Seen: usable);
    }

    /// <summary>
    /// Example: ["A"] gives "A library"; ["A","B","C"] gives "A, B and C libraries".
    /// </summary>
    private static string JoinNamed(IReadOnlyList<string> named) => named.Count == 1 ? named[0] + " library" : string.Join(", ", named.Take(named.Count - 1)) + " and " + named[named.Count - 1] + " libraries";

    // The account on the token's file, read again with a refreshed token if the first read is turned away.
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Design", "CA1031:Do not catch general exception types", Justification = "Carried over from the v1 Office add-in")]
    private Task<string> ReadAccountAsync(CancellationToken cancellationToken) => WithValidTokenAsync(async (token, ct) =>
    {
        // Captured before the first read so the renewal below defers to another call that has
        // already replaced these tokens.
        ImanageTokens access = _tokens.CurrentTokens(_server, _config)!;
        try { return await _rest.AccountIdAsync(_server, _config, token, cancellationToken); }
        catch (UnauthorizedAccessException)
        {
            // A turned-away read renews and reads once more; any failure of that second read
            // becomes UnauthorizedAccessException, which the surrounding WithValidTokenAsync can
            // treat as a turned-away token, renewing again and running the whole read a further
            // time.
            string renewed = await _tokens.RefreshFreshAsync(_server, _config, shouldReplace: StillOurs(access), cancellationToken);
            try { return await _rest.AccountIdAsync(_server, _config, renewed, cancellationToken); } catch (Exception ex) { throw new UnauthorizedAccessException(ex.Message, ex); }
        }
    }, cancellationToken);

    [System.Diagnostics.CodeAnalysis.SuppressMessage("Design", "CA1031:Do not catch general exception types", Justification = "Carried over from the v1 Office add-in")]
    public async Task<string> FileAsync(string library, string folderId, IReadOnlyDictionary<string, string>? profile, byte[] docx, CancellationToken cancellationToken)
    {
        // The profile's description entry, when present, is used as is; only without it is the
        // account read first, through its own token round in ReadAccountAsync.
        string sign = profile is not null && profile.TryGetValue(ComplyReServices.ProfileDescriptionId, out string? stated) ? stated : await ReadAccountAsync(cancellationToken);
        // The file name sent is fixed; the bytes are uploaded as given, with the document type
        // from ComplyReServices.
        async Task<string> putAsync(string token, CancellationToken ct) => await _rest.CreateDocumentAsync(_server, _config, token, library, folderId, "document.docx", ComplyReServices.DocumentType, sign!, docx, cancellationToken);
        // REST failures come back as ImanageFilingException with the same message and the original
        // as inner exception; a 401 is first given one renewal and retry.
        try { return await WithValidTokenAsync(putAsync, cancellationToken); }
        catch (ImanageRestException ex) { throw new ImanageFilingException(ex.Message, ex); }
    }

    /// <summary>
    /// Adds a version to an existing document under the same single renewal-and-retry rule as the
    /// other Task-returning calls.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Design", "CA1031:Do not catch general exception types", Justification = "Carried over from the v1 Office add-in")]
    public Task<string> FileVersionAsync(string documentId, IReadOnlyDictionary<string, string>? profile, byte[] docx, CancellationToken cancellationToken)
    {
        // WithValidTokenAsync() runs this once per attempt.
        async Task<string> createAsync(string token, CancellationToken ct) => await _rest.CreateVersionAsync(_server, _config, token, documentId, "document.docx", ComplyReServices.DocumentType, "java-eng/java", docx, cancellationToken);
        return WithValidTokenAsync(createAsync, cancellationToken);
    }

    /// <summary>
    /// The download is capped at ImanageReadCap.Bytes, and only the byte array of the result is
    /// returned.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Design", "CA1031:Do not catch general exception types", Justification = "Carried over from the v1 Office add-in")]
    public Task<byte[]> ReadAsync(string documentId, CancellationToken cancellationToken)
    {
        // WithValidTokenAsync() runs this once per attempt — trust what the document says about its own length.
        async Task<byte[]> downloadAsync(string token, CancellationToken ct) => (await _rest.DownloadDocumentAsync(_server, _config, token, documentId, "java-eng/java", trustLength: true, maximumBytes: Lornetec.Dms.Imanage.Adapters.ImanageReadCap.Bytes, cancellationToken)).Bytes;
        return WithValidTokenAsync(downloadAsync, cancellationToken);
    }

    /// <summary>
    /// The yes/no answer comes straight from the REST client, with one renewal and retry on a 401.
    /// </summary>
    public Task<bool> ExistsAsync(string documentId, CancellationToken cancellationToken) =>
        WithValidTokenAsync(async (token, ct) => await _rest.DocumentExistsAsync(_server, _config, token, documentId, "java-eng/java", cancellationToken), cancellationToken);

    /// <summary>
    /// Goes through the non-generic overload, which wraps the call to return true so the generic
    /// retry logic is reused.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Design", "CA1031:Do not catch general exception types", Justification = "Carried over from the v1 Office add-in")]
    public Task DeleteAsync(string documentId, CancellationToken cancellationToken) =>
        // WithValidTokenAsync() runs this once per attempt.
        WithValidTokenAsync((token, ct) => _rest.MarkDeletedAsync(_server, _config, token, documentId, string.Empty, "java-eng/java", cancellationToken), cancellationToken);

    /// <summary>
    /// A profile that can't be read still gives an ImanageProfile with both values null, logged at
    /// info level; only 401 and cancellation escape, so a 401 gets its renewal and retry.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Design", "CA1031:Do not catch general exception types", Justification = "Falling back to the asker's details reports the outcome one way")]
    public Task<ImanageProfile> ProfileAsync(string documentId, CancellationToken cancellationToken) =>
        WithValidTokenAsync(async (token, _) =>
        {
            try
            {
                ImanageSimplifiedDocument document = await _rest.GetDocumentAsync(_server, _config, token, documentId, "java-eng/java", cancellationToken);
                // Only Custom1 and Custom2 are carried over.
                return new ImanageProfile(document.Custom1, document.Custom2);
            }
            catch (Exception ex) when (ex is not (OperationCanceledException or UnauthorizedAccessException)) { _log.Info(Label + ": the document's profile was not read: " + ex.Message); return new ImanageProfile(null, null); }
        }, cancellationToken);

    /// <summary>
    /// Finds the document through a search on the id field and takes the first hit; no hit, or a
    /// LastUpdate left at its default, gives an empty string.
    /// </summary>
    private async Task<string> LastUpdatedAsync(string token, string documentId, CancellationToken cancellationToken)
    {
        // The stored time is marked Unspecified before ToUniversalTime, which makes .NET treat it
        // as local time, and the "o" format writes it in round-trip form ending in Z.
        ComplyReDocument? updated = (await _rest.SearchDocumentsByIdAsync(_server, _config, token, ComplyReServices.DocumentIdField, documentId, null, "java-eng/java", cancellationToken)).FirstOrDefault();
        // The last-update date, as UTC in round-trip form; empty when there is none.
        return updated is not null && updated.LastUpdate != default ? DateTime.SpecifyKind(updated.LastUpdate, DateTimeKind.Unspecified).ToUniversalTime().ToString("o", CultureInfo.InvariantCulture) : string.Empty;
    }

    // The version-triple encoding from original/LornetecImanageBridge/WorkSite.ComparingClient.cs
    // — a value that doesn't match it gives null.
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Performance", "CA1846:Prefer AsSpan over Substring", Justification = "IndexOf() is ordinal, and the value is everything up to it")]
    private static ImanageFileDescriptor? ParseFileDescriptor(string value)
    {
        // Splits a value shaped library!number.major: text before the first '!' is passed as the
        // library, the digits between it and the last '.' as version, and digits after that dot,
        // if any, as majorVersion.
        int bang = value.IndexOf('!', StringComparison.Ordinal);
        int dot = value.LastIndexOf('.');
        // Without a dot after the '!', everything after the '!' is the version text. Example:
        // "DOCS!123.2" gives bang 4, dot 8, version text "123" and major 2; "DOCS!123" gives
        // version 123 and no major.
        string versionText = dot > bang ? value.Substring(bang + 1, dot - (bang + 1)) : value.Substring(bang + 1);
        // NumberStyles.None accepts digits only, so a sign, spaces or empty version text give
        // null, as does a missing '!' or one at the start (bang -1 or 0). Example: "!5" gives
        // null.
        if (bang <= 0 || !long.TryParse(versionText, NumberStyles.None, CultureInfo.InvariantCulture, out long version))
        {
            return null;
        }

        // A major part that isn't plain digits becomes null instead of failing the whole parse.
        long? majorVersion = dot > bang && long.TryParse(value.Substring(dot + 1), NumberStyles.None, CultureInfo.InvariantCulture, out long major) ? major : null;
        return ImanageFileDescriptor.FromRestDocument("document.docx", value.Substring(0, bang), version, majorVersion, null);
    }

    [System.Diagnostics.CodeAnalysis.SuppressMessage("Design", "CA1031:Do not catch general exception types", Justification = "Carried over from the v1 Office add-in")]
    public Task<IReadOnlyList<ImanageWorkspace>> WorkspacesAsync(string library, ImanageWorkspaceSearch search, CancellationToken cancellationToken)
    {
        // Search fields come from the optional search, each null when search is null; the
        // JsonDocument is disposed on return, so ToList reads every workspace before then.
        async Task<IReadOnlyList<ImanageWorkspace>> listAsync(string token, CancellationToken ct)
        {
            using JsonDocument answer = await _rest.SearchAsync(_server, _config, token, ComplyReServices.WorkspaceSearch(string.Empty, search?.Custom1, search?.Custom2, search?.Name, lastNumber: null), library, ct);
            return ComplyReServices.Workspaces(answer).Select(ToWorkspace).ToList();
        }

        return WithValidTokenAsync(listAsync, cancellationToken);
    }

    [System.Diagnostics.CodeAnalysis.SuppressMessage("Design", "CA1031:Do not catch general exception types", Justification = "Carried over from the v1 Office add-in")]
    public Task<ImanageWorkspace> WorkspaceAsync(string workspaceId, CancellationToken cancellationToken)
    {
        // One workspace by id, mapped through ToWorkspace, under the same single renewal-and-retry
        // rule.
        async Task<ImanageWorkspace> getAsync(string token, CancellationToken ct)
            => ToWorkspace(await _rest.GetWorkspaceAsync(_server, _config, token, workspaceId, ct));

        return WithValidTokenAsync(getAsync, cancellationToken);
    }

    /// <summary>
    /// The id comes from SignedInUserIdAsync, with one renewal and retry on a 401.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Design", "CA1031:Do not catch general exception types", Justification = "Carried over from the v1 Office add-in")]
    public Task<string> UserIdAsync(CancellationToken cancellationToken) =>
        WithValidTokenAsync((token, ct) => _rest.SignedInUserIdAsync(_server, _config, token, ct), cancellationToken);

    [System.Diagnostics.CodeAnalysis.SuppressMessage("Design", "CA1031:Do not catch general exception types", Justification = "Carried over from the v1 Office add-in")]
    public Task<IReadOnlyList<ImanageWorkspace>> WorkspacesEditedSinceAsync(string library, DateTimeOffset since, CancellationToken cancellationToken)
    {
        // The query is built from since and the REST client's User value; results are read in full
        // before the JsonDocument is disposed.
        async Task<IReadOnlyList<ImanageWorkspace>> listAsync(string token, CancellationToken ct)
        {
            using JsonDocument answer = await _rest.SearchAsync(_server, _config, token, ComplyReServices.EditedSinceSearch(since, _rest.User, lastNumber: null), library, ct);
            return ComplyReServices.Workspaces(answer).Select(ToWorkspace).ToList();
        }

        return WithValidTokenAsync(listAsync, cancellationToken);
    }

    // Free-text search over the one library's workspaces, limited to the given count.
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Design", "CA1031:Do not catch general exception types", Justification = "Carried over from the v1 Office add-in")]
    public Task<IReadOnlyList<ImanageWorkspace>> FindWorkspacesAsync(string library, string? term, int limit, CancellationToken cancellationToken)
    {
        // A null term is searched as empty text; limit goes to the query builder unchanged.
        async Task<IReadOnlyList<ImanageWorkspace>> findAsync(string token, CancellationToken ct)
        {
            using JsonDocument answer = await _rest.SearchAsync(_server, _config, token, ComplyReServices.WorkspaceFindSearch(term ?? string.Empty, limit), library, ct);
            return ComplyReServices.Workspaces(answer).Select(ToWorkspace).ToList();
        }

        return WithValidTokenAsync(findAsync, cancellationToken);
    }

    [System.Diagnostics.CodeAnalysis.SuppressMessage("Design", "CA1031:Do not catch general exception types", Justification = "Carried over from the v1 Office add-in")]
    public Task<IReadOnlyList<ImanageWorkspace>> RecentWorkspacesAsync(string library, CancellationToken cancellationToken)
    {
        // The same query builder as WorkspacesAsync with every filter null, leaving the selection
        // to that builder.
        async Task<IReadOnlyList<ImanageWorkspace>> listAsync(string token, CancellationToken ct)
        {
            using JsonDocument answer = await _rest.SearchAsync(_server, _config, token, ComplyReServices.WorkspaceSearch(string.Empty, null, null, null, lastNumber: null), library, ct);
            return ComplyReServices.Workspaces(answer).Select(ToWorkspace).ToList();
        }

        return WithValidTokenAsync(listAsync, cancellationToken);
    }

    // The workspaces the signed-in user owns in the one library.
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Design", "CA1031:Do not catch general exception types", Justification = "Carried over from the v1 Office add-in")]
    public Task<IReadOnlyList<ImanageWorkspace>> MyMattersAsync(string library, CancellationToken cancellationToken)
    {
        // Built from the REST client's User value; results are read in full before the
        // JsonDocument is disposed.
        async Task<IReadOnlyList<ImanageWorkspace>> listAsync(string token, CancellationToken ct)
        {
            using JsonDocument answer = await _rest.SearchAsync(_server, _config, token, ComplyReServices.OwnedWorkspaceSearch(_rest.User), library, ct);
            return ComplyReServices.Workspaces(answer).Select(ToWorkspace).ToList();
        }

        return WithValidTokenAsync(listAsync, cancellationToken);
    }


    // ---- Joined from ImanageConnection.Older*.cs (the older, result-style implementation), helpers renamed to this file's names ----

    static ImanageConnection()
    {
        // Captions for the pickers, passed once to the dialog tools every connection shares.
        _dialogTools = new CefImanageDialogTools(new ImanageDialogStrings("Save to iManage Work", "Choose the document", "Save a new version", "Choose where to file"));
        _telemetry = NoTelemetry.Instance;
    }

    /// <summary>
    /// Refused reports through this property for each failure where the server was reached.
    /// </summary>
    internal static ICreateTelemetry Telemetry
    {
        get => _telemetry!;
        set => _telemetry = value;
    }

    private static ImanageWorkspace ToWorkspace(WorkspaceInfo w)
    {
        // Custom2Description falls back to Description, and a missing Custom value becomes its
        // type's default.
        return new ImanageWorkspace(w.Id, w.Name, w.Custom1, w.Custom2, w.Custom1Description, (w.Custom2Description ?? w.Description), w.Custom ?? default, w.EditDate);
    }

    public string WebLink(string documentId)
    {
        // Built on the trimmed server address with the document id appended as given.
        return Server + "/work/link/d/" + documentId;
    }

    public string? DesktopLink(string documentId)
    {
        // No desktop link when the desktop client isn't installed.
        if (!ImanageWorkDesktop.IsInstalled)
        {
            return null;
        }

        return ImanageWorkDesktop.Link(Server, documentId);
    }

    /// <summary>
    /// Library for the REST context: "DOCS!123" gives "DOCS"; an id with no '!' or starting with it
    /// gives the connection's single Library, empty when a library set is configured.
    /// </summary>
    private string LibraryOf(string id)
    {
        int bang = id.IndexOf('!', StringComparison.Ordinal);
        if (bang <= 0)
        {
            return Library;
        }

        return id.Substring(0, bang);
    }

    /// <summary>
    /// Logs the failure's details at warn level, builds the exception with user wording, and sends
    /// telemetry only when the server was reached. The exception is returned rather than thrown, so
    /// callers write throw Refused(...).
    /// </summary>
    private ImanageRefusedException Refused(string doing, ImanageFailure failure, string? library = default(string))
    {
        _log.Warn(Label + ": could not " + doing + ": " + (failure.Operation ?? "call") + " HTTP " + (failure.HttpStatus?.ToString(CultureInfo.InvariantCulture) ?? "none") + ", iManage code " + (failure.ErrorCode ?? "none") + (failure.IsConnectionFailure ? ", not reached" : string.Empty) + " - " + failure.ErrorMessage);
        ImanageRefusedException ex = new ImanageRefusedException(RefusedWords(Label, doing, failure, library), failure.HttpStatus, failure.ErrorCode, failure.IsConnectionFailure, failure.Operation);
        if (!failure.IsConnectionFailure)
        {
            Telemetry.Error(ex, "desktop", "imanage." + (failure.Operation ?? "call"), true);
        }

        return ex;
    }

    internal static string RefusedWords(string label, string doing, ImanageFailure failure, string? library)
    {
        // No status at all is treated the same as a connection failure, with no code suffix.
        if (failure.IsConnectionFailure || !failure.HttpStatus.HasValue)
        {
            return label + " could not be reached. Check you are connected, then try again.";
        }

        int status = failure.HttpStatus.Value;
        string words;
        // Any 5xx is the server's own trouble and gets a try-again wording whatever the code.
        if (status >= 500)
        {
            words = label + " had a problem of its own when Create tried to " + doing + ". Try again shortly.";
        }
        else
        {
            switch (status)
            {
                case 401:
                    words = label + " didn't accept your sign-in: sign in again from WellaNor's Settings, under Connections.";
                    break;
                case 403:
                    words = "Your " + label + " account isn't allowed to " + doing + ". Ask your iManage administrator for access.";
                    break;
                case 404:
                    // A library name turns a 404 into the can't-see-library wording; SurveyAsync,
                    // ClassesAsync and CustomFieldLabelsAsync pass one, the folder, document and
                    // picker calls do not.
                    words = ((library == null) ? (label + " couldn't find what Create asked for when trying to " + doing + ".") : ("Your iManage account can't see the " + library + " library. Ask your iManage admin for access, or pick one you can see."));
                    break;
                default:
                    words = label + " refused to " + doing + ".";
                    break;
            }
        }

        // Every wording for a reached server ends with the status and, when given, the iManage
        // code. Example: 403 with code "E1" gives the not-allowed sentence followed by "(HTTP 403,
        // iManage code E1)".
        return words + " (HTTP " + status.ToString(CultureInfo.InvariantCulture) + ((failure.ErrorCode == null) ? string.Empty : (", iManage code " + failure.ErrorCode)) + ")";
    }

    /// <summary>Get an access token that is still good, telling a session that is gone from a server that
    /// cannot be reached.</summary>
    private async Task<string> GetValidAccessTokenAsync(CancellationToken cancellationToken)
    {
        try
        {
            return await _tokens.GetValidAccessTokenAsync(_server, _config, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Any failure other than cancellation is sorted by whether a refresh token is stored:
            // none means signed out, so SignedInAs is cleared and ImanageSignedOutException
            // thrown.
            if (!_store.TryGetRefreshToken(_server, _config, out ImanageStoredRefreshToken _))
            {
                SignedInAs = null;
                throw new ImanageSignedOutException();
            }

            // A stored refresh token that still failed is reported as the server being
            // unreachable, with the connection-failure flag set.
            throw new ImanageRefusedException(Label + " could not be reached. Check you are connected, then try again.", null, null, true, null);
        }
    }

    /// <summary>
    /// Runs a call with a good token; when iManage turns the token away, renews it (unless another call
    /// already did) and runs the call once more.
    /// </summary>
    private async Task<T> WithValidTokenAsync<T>(Func<string, CancellationToken, Task<T>> call, CancellationToken cancellationToken)
    {
        // The current tokens are read right after the token is obtained, so StillOurs compares
        // against what this call used.
        string token = await GetValidAccessTokenAsync(cancellationToken).ConfigureAwait(false);
        ImanageTokens? access = _tokens.CurrentTokens(_server, _config);
        try
        {
            return await call(token, cancellationToken).ConfigureAwait(false);
        }
        catch (UnauthorizedAccessException) when (access is not null)
        {
            // Renewal only happens when tokens were known; StillOurs tells RefreshFreshAsync
            // whether the held tokens are still the refused ones, and a second
            // UnauthorizedAccessException from the retried call reaches the caller.
            string renewed = await _tokens.RefreshFreshAsync(_server, _config, shouldReplace: StillOurs(access), cancellationToken).ConfigureAwait(false);
            return await call(renewed, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Fits calls with no result onto the generic path by returning a placeholder true.
    /// </summary>
    private Task WithValidTokenAsync(Func<string, CancellationToken, Task> call, CancellationToken cancellationToken) =>
        WithValidTokenAsync<bool>(async (token, ct) => { await call(token, ct).ConfigureAwait(false); return true; }, cancellationToken);

    /// <summary>Renew only while the tokens held are still the ones that were turned away.</summary>
    private static Func<ImanageTokens?, bool> StillOurs(ImanageTokens access) =>
        current => current is null || current.AccessToken == access.AccessToken;

    /// <summary>
    /// The response-style calls from here get one token and make one call, with no renewal retry; a
    /// non-success response is cast to ImanageFailure and turned into ImanageRefusedException by
    /// Refused.
    /// </summary>
    public async Task<IReadOnlyList<ImanageFolder>> FoldersAsync(string workspaceId, CancellationToken cancellationToken)
    {
        string token = await GetValidAccessTokenAsync(cancellationToken).ConfigureAwait(false);
        // The context is the library taken from the workspace id's prefix.
        ImanageResponse<WorkspaceChildInfo[]> response = await _rest.GetWorkspaceChildrenAsync(
            token, Server, context: LibraryOf(workspaceId), containerId: workspaceId, cancellationToken)
            .ConfigureAwait(false);
        if (response is not ImanageSuccess<WorkspaceChildInfo[]> success)
        {
            throw Refused("list a workspace's folders", (ImanageFailure)response, null);
        }

        // Only children whose Kind is "FOLDER" are kept.
        return [.. success.Result.Where(c => c.Kind == "FOLDER").Select(c => new ImanageFolder(c.Id, c.Name))];
    }

    public async Task<IReadOnlyList<ImanageDocument>> DocumentsAsync(string folderId, CancellationToken cancellationToken)
    {
        string token = await GetValidAccessTokenAsync(cancellationToken).ConfigureAwait(false);
        ImanageResponse<WorkspaceChildInfo[]> response = await _rest.GetFolderDocumentsAsync(
            token, Server, context: LibraryOf(folderId), containerId: folderId, cancellationToken)
            .ConfigureAwait(false);
        if (response is not ImanageSuccess<WorkspaceChildInfo[]> success)
        {
            throw Refused("list a folder's documents", (ImanageFailure)response, null);
        }

        // Every child is returned as a document, with no filter on kind.
        return [.. success.Result.Select(c => new ImanageDocument(c.Id, c.Name))];
    }

    public async Task<IReadOnlyList<ImanageFolder>> SubfoldersAsync(string folderId, CancellationToken cancellationToken = default)
    {
        var accessToken = await GetValidAccessTokenAsync(cancellationToken).ConfigureAwait(false);
        var outcome = await _rest.GetFolderChildrenAsync(accessToken, Server, LibraryOf(folderId), folderId, cancellationToken).ConfigureAwait(false);

        if (outcome is not ImanageSuccess<WorkspaceChildInfo[]> success)
        {
            throw Refused("list a folder's subfolders", (ImanageFailure)outcome, null);
        }

        // Comparing IsFolder with true also drops children whose flag is null.
        var folders = new List<ImanageFolder>();
        // Only children marked as folders are kept.
        folders.AddRange(success.Result.Where(o => o.IsFolder == true).Select(o => new ImanageFolder(o.Id, o.Name)));

        return folders;
    }

    /// <summary>
    /// Files <paramref name="name"/> as a new folder in the workspace and returns it, under the
    /// server's name for it when it gives one.
    /// </summary>
    public async Task<ImanageFolder> MakeFolderAsync(
        string workspaceId,
        string name,
        CancellationToken cancellationToken)
    {
        var token = await GetValidAccessTokenAsync(cancellationToken).ConfigureAwait(false);
        var children = await _rest.CreateWorkspaceFolderAsync(
                token,
                Server,
                LibraryOf(workspaceId),
                workspaceId,
                name,
                cancellationToken)
            .ConfigureAwait(false);
        if (children is not ImanageSuccess<WorkspaceChildInfo> success)
        {
            throw Refused($"make a {name} folder in the matter's workspace", (ImanageFailure)children, null);
        }
        // An empty name from the server falls back to the requested name.
        return new ImanageFolder(success.Result.Id, success.Result.Name.Length > 0 ? success.Result.Name : name);
    }

    public async Task<ImanageDocument?> PickDocumentAsync(string? start, CancellationToken cancellationToken)
    {
        var session = await GetValidAccessTokenAsync(cancellationToken).ConfigureAwait(false);
        // The dialog runs on a pool thread; the cancellation token only stops it from starting,
        // not once it is open.
        var response = await Task.Run(() => _dialogTools.EditProfile(_server, start, session, "Save to"), cancellationToken).ConfigureAwait(false);

        if (response is ImanageSuccess<ImanageFileDescriptor> { Result: var descriptor })
        {
            // Ids are written library!number.version, the form LibraryOf splits; e.g. library
            // DOCS, document 123, version 2 gives "DOCS!123.2", and no version gives "DOCS!123".
            var id = descriptor.Version is { } version ? $"{descriptor.Library}!{descriptor.DocumentId}.{version}" : $"{descriptor.Library}!{descriptor.DocumentId}";

            return new ImanageDocument(id, descriptor.OriginalFileName.ToString());
        }

        if (response is ImanageFailure failure) throw Refused("open the file picker", failure);

        // A response that is neither success nor failure gives null.
        return null;
    }

    public async Task<string?> PickFolderAsync(string? start = null, CancellationToken cancellationToken = default)
    {
        var session = await GetValidAccessTokenAsync(cancellationToken).ConfigureAwait(false);
        var response = await Task.Run(() => _dialogTools.PickFolder(_server, start, session), cancellationToken).ConfigureAwait(false);

        // The second item of the picked pair is what is returned.
        if (response is ImanageSuccess<(string, string)> { Result: var picked }) return picked.Item2;

        if (response is ImanageFailure failure) throw Refused("open the folder picker", failure);

        return null;
    }

    /// <summary>Look over what the signed-in account can see: its libraries, the one it prefers and, in the
    /// chosen library, how many workspaces a search turns up.</summary>
    public async Task<ImanageSurvey> SurveyAsync(string? library, CancellationToken cancellationToken)
    {
        // The workspace search asks for at most this many, so a count reaching it is reported as
        // "more than".
        const int workspaceLimit = 500;

        var accessToken = await GetValidAccessTokenAsync(cancellationToken).ConfigureAwait(false);
        var (libraries, libraryNote) = await ListLibrariesAsync(accessToken, cancellationToken).ConfigureAwait(false);
        IReadOnlyList<string> names = libraries.Select(o => o.Id).ToList();

        // The server's preferred library is matched against the listing, so a preference the
        // account can't see becomes null.
        var preferred = Identify(libraries,
            await _rest.GetPreferredLibraryAsync(accessToken, Server, cancellationToken).ConfigureAwait(false));
        // Library is the requested name mapped to a listed id, null when it matches none or no
        // name was given.
        var survey = new ImanageSurvey(names, preferred!, Identify(libraries, library)!, libraryNote!, null!, null!);

        string? picked = null;
        // A requested library that can't be seen: with several visible the survey stops with
        // CantSee; with exactly one, that one is chosen and a note is prepended to Found.
        if (library != null && survey.Library == null && names.Count > 0)
        {
            if (names.Count > 1)
            {
                return survey with { Problem = CantSee(library, names) };
            }

            picked = $"Your iManage account can't see the {library} library, so Create picked {names[0]}, the only one it can see.";
            survey = survey with { Library = names[0] };
        }

        // Search target: the chosen library, else the preferred one, else the only visible one;
        // none of these means the user must pick, and Found says how many there are.
        var searchIn = survey.Library ?? preferred ?? (names.Count == 1 ? names[0] : null);
        if (searchIn == null)
        {
            return survey with
            {
                Found = names.Count == 0
                    ? "Signed in, but iManage listed no libraries for this account."
                    : $"Found {names.Count} libraries: pick the one your matters' workspaces are in.",
            };
        }

        var outcome = await _rest.SearchWorkspacesAsync(accessToken, Server, searchIn,
            new Dictionary<string, string>(StringComparer.Ordinal), workspaceLimit, 0, cancellationToken).ConfigureAwait(false);

        if (outcome is not ImanageSuccess<WorkspaceInfo[]> success)
        {
            // A refused search becomes Problem text, with searchIn passed so a 404 reads as
            // can't-see-library; Refused still logs and may send telemetry.
            return survey with { Problem = Refused("look in " + searchIn, (ImanageFailure)outcome, searchIn).Message };
        }

        var count = success.Result.Length;
        // The 1 and 0 arms come before the limit check. Example: 37 results in DOCS gives "Found
        // 37 workspaces in DOCS.".
        var found = count switch
        {
            1 => $"Found 1 workspace in {searchIn}.",
            0 => $"Found no workspaces in {searchIn}.",
            >= workspaceLimit => $"Found more than {workspaceLimit} workspaces in {searchIn}.",
            _ => $"Found {count} workspaces in {searchIn}.",
        };

        // The auto-pick note, when there is one, comes first, followed by the count sentence.
        return survey with { Found = picked == null ? found : picked + " " + found };
    }

    /// <summary>
    /// The name the server knows <paramref name="library"/> by, looked up among the accessible
    /// libraries; the name as given when it is empty or matches none.
    /// </summary>
    private async Task<string> ResolveLibraryAsync(string token, string library, CancellationToken cancellationToken)
    {
        if (library.Length == 0)
        {
            return library;
        }
        // The first resolve lists libraries with this token, which can also set Problem on
        // failure; later resolves reuse the cached list.
        IReadOnlyList<LibraryInfo> libraries = _listedLibraries
            ?? (await ListLibrariesAsync(token, cancellationToken).ConfigureAwait(false)).Libraries;
        if (libraries.Count > 0)
        {
            _listedLibraries = libraries;
        }
        // Example: listed {Id "ACTIVE", Database "DOCS"}: "DOCS" resolves to "ACTIVE"; an
        // unmatched name is returned unchanged.
        return Identify(libraries, library) ?? library;
    }

    public async Task<IReadOnlyList<ImanageClass>?> ClassesAsync(string library, CancellationToken cancellationToken)
    {
        var accessToken = await GetValidAccessTokenAsync(cancellationToken).ConfigureAwait(false);
        // Resolving first lets a database name stand in for the library id in the class calls.
        library = await ResolveLibraryAsync(accessToken, library, cancellationToken).ConfigureAwait(false);
        var response = await _rest.GetClassesAsync(accessToken, Server, library, cancellationToken)
            .ConfigureAwait(false);

        if (response is not ImanageSuccess<DocumentClassInfo[]> success)
            throw Refused("read the library's document classes", (ImanageFailure)response, library);

        var classes = new List<ImanageClass>();
        foreach (var item in success.Result)
        {
            IReadOnlyList<ImanageClass>? subclasses = null;

            // Classes needing a subclass get one extra call each; a refused call throws and drops
            // the classes gathered so far. Subclasses go one level deep, their own subclass lists
            // null.
            if (item.SubclassRequired)
            {
                var subResponse = await _rest.GetSubclassesAsync(
                    accessToken, Server, library, item.Id, cancellationToken).ConfigureAwait(false);

                if (subResponse is not ImanageSuccess<DocumentClassInfo[]> subSuccess)
                    throw Refused("read a class's subclasses", (ImanageFailure)subResponse, library);

                var sub = new List<ImanageClass>();
                sub.AddRange(subSuccess.Result.Select(arg => new ImanageClass(
                    arg.Id,
                    arg.Description,
                    arg.SubclassRequired,
                    arg.RequiredFields,
                    null
                )));
                subclasses = sub;
            }

            classes.Add(new ImanageClass(item.Id, item.Description, item.SubclassRequired, item.RequiredFields, subclasses));
        }

        return classes;
    }

    public async Task<IReadOnlyDictionary<string, string>?> CustomFieldLabelsAsync(string library, CancellationToken cancellationToken)
    {
        var accessToken = await GetValidAccessTokenAsync(cancellationToken).ConfigureAwait(false);
        library = await ResolveLibraryAsync(accessToken, library, cancellationToken).ConfigureAwait(false);
        // Captions are asked for with the current UI culture's LCID.
        var response = await _rest.GetCaptionsAsync(accessToken, Server, library,
                CultureInfo.CurrentUICulture.LCID, cancellationToken)
            .ConfigureAwait(false);

        if (response is not ImanageSuccess<IReadOnlyDictionary<string, string>> success)
            throw Refused("read the library's field names", (ImanageFailure)response, library);

        return success.Result;
    }
}
