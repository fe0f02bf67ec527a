using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace Lornetec.HttpListener.Create.Services;

/// <summary>
///  Filing, reading and browsing documents and matters in an iManage Work library.
/// </summary>
public interface IImanageWork
{
    /// <summary>
    ///  Files a new document into <paramref name="library"/> and <paramref name="folderId"/>,
    ///  tagging it with <paramref name="profile"/>, and returns the new document's id.
    /// </summary>
    Task<string> FileAsync(
        string library,
        string folderId,
        IReadOnlyDictionary<string, string> profile,
        byte[] docx,
        CancellationToken cancellationToken);

    /// <summary>
    ///  Files a new version of <paramref name="documentId"/>, tagging it with
    ///  <paramref name="profile"/>.
    /// </summary>
    Task<string> FileVersionAsync(
        string documentId,
        IReadOnlyDictionary<string, string> profile,
        byte[] docx,
        CancellationToken cancellationToken);

    /// <summary>The content of <paramref name="documentId"/>.</summary>
    Task<byte[]> ReadAsync(string documentId, CancellationToken cancellationToken);

    /// <summary>Whether a document is still there.</summary>
    Task<bool> ExistsAsync(string documentId, CancellationToken cancellationToken);

    /// <summary>Deletes a document.</summary>
    Task DeleteAsync(string documentId, CancellationToken cancellationToken);

    /// <summary>The Matters on <paramref name="library"/> the signed-in user can open.</summary>
    Task<IReadOnlyList<ImanageWorkspace>> WorkspacesAsync(
        string library,
        ImanageWorkspaceSearch search,
        CancellationToken cancellationToken);

    /// <summary>The Matters on <paramref name="library"/> edited at or after <paramref name="since"/>.</summary>
    Task<IReadOnlyList<ImanageWorkspace>> WorkspacesEditedSinceAsync(
        string library,
        DateTimeOffset since,
        CancellationToken cancellationToken);

    /// <summary>A <paramref name="workspaceId"/>'s own top-level folders.</summary>
    Task<IReadOnlyList<ImanageFolder>> FoldersAsync(string workspaceId, CancellationToken cancellationToken);

    /// <summary>
    ///  Makes a folder named <paramref name="name"/> at the top level of a
    ///  <paramref name="workspaceId"/>.
    /// </summary>
    Task<ImanageFolder> MakeFolderAsync(
        string workspaceId,
        string name,
        CancellationToken cancellationToken);

    /// <summary>A <paramref name="folderId"/>'s subfolders.</summary>
    Task<IReadOnlyList<ImanageFolder>> SubfoldersAsync(string folderId, CancellationToken cancellationToken);

    /// <summary>A <paramref name="folderId"/>'s own documents.</summary>
    Task<IReadOnlyList<ImanageDocument>> DocumentsAsync(string folderId, CancellationToken cancellationToken);

    /// <summary>
    ///  Lets the user pick a folder, starting at <paramref name="start"/>. Answers <c>null</c>
    ///  when the user cancels.
    /// </summary>
    Task<string?> PickFolderAsync(string? start, CancellationToken cancellationToken);

    /// <summary>Lets the user pick a document — null on Cancel.</summary>
    Task<ImanageDocument?> PickDocumentAsync(string? start, CancellationToken cancellationToken);

    /// <summary>The <paramref name="documentId"/>'s web page on the library's iManage server.</summary>
    string WebLink(string documentId);

    /// <summary>
    ///  Matters on <paramref name="library"/> matching <paramref name="term"/>, at most
    ///  <paramref name="limit"/>. Default: none.
    /// </summary>
    Task<IReadOnlyList<ImanageWorkspace>> FindWorkspacesAsync(
        string library,
        string term,
        int limit,
        CancellationToken cancellationToken
    ) => Task.FromResult<IReadOnlyList<ImanageWorkspace>>([]);

    /// <summary>
    ///  Matters on <paramref name="library"/> the user opened most recently. Default: none.
    /// </summary>
    Task<IReadOnlyList<ImanageWorkspace>> RecentWorkspacesAsync(
        string library,
        CancellationToken cancellationToken
    ) => Task.FromResult<IReadOnlyList<ImanageWorkspace>>([]);

    /// <summary>Matters on <paramref name="library"/> that are the signed-in user's own. Default: none.</summary>
    Task<IReadOnlyList<ImanageWorkspace>> MyMattersAsync(
        string library,
        CancellationToken cancellationToken
    ) => Task.FromResult<IReadOnlyList<ImanageWorkspace>>([]);

    /// <summary>
    ///  The labels of the library's custom document profile fields, by field name.
    ///  <c>null</c> where they could not be read.
    /// </summary>
    Task<IReadOnlyDictionary<string, string>?> CustomFieldLabelsAsync(
        string library,
        CancellationToken cancellationToken
    ) => Task.FromResult<IReadOnlyDictionary<string, string>?>(null);

    /// <summary>
    ///  The library's document classes. <c>null</c> where they could not be read.
    /// </summary>
    Task<IReadOnlyList<ImanageClass>?> ClassesAsync(
        string library,
        CancellationToken cancellationToken
    ) => Task.FromResult<IReadOnlyList<ImanageClass>?>(null);

    /// <summary>
    ///  The signed-in account's standing with this library. Default: an empty record.
    /// </summary>
    Task<ImanageAccess> AccessAsync(CancellationToken cancellationToken)
        => Task.FromResult(new ImanageAccess(null, null, null, null, null));

    /// <summary>
    ///  The library set this service is connected to, where known.
    /// </summary>
    string? LibrarySet => null;

    /// <summary>
    ///  One Matter, with its profile. Default null — a worker with no such call.
    /// </summary>
    Task<ImanageWorkspace?> WorkspaceAsync(
        string workspaceId,
        CancellationToken cancellationToken
    ) => Task.FromResult<ImanageWorkspace?>(null);

    /// <summary>
    ///  The signed-in user's id. Default null.
    /// </summary>
    Task<string?> UserIdAsync(CancellationToken cancellationToken)
        => Task.FromResult<string?>(null);

    /// <summary>
    ///  A document's profile. Default null — a worker with no such route.
    /// </summary>
    Task<ImanageProfile?> ProfileAsync(
        string documentId,
        CancellationToken cancellationToken
    ) => Task.FromResult<ImanageProfile?>(null);

    /// <summary>
    ///  The desktop link for a document. Default null.
    /// </summary>
    string? DesktopLink(string documentId) => null;
}

/// <summary>
///  The installed iManage Work desktop and the <c>iwl:</c> links it handles.
/// </summary>
public static class ImanageWorkDesktop
{
    /// <summary>
    /// This is the command key Windows reads for the iwl link scheme. IsInstalled checks it under
    /// the current user first, then under the machine, because the desktop may be registered per
    /// user or for everyone. Only the key's presence is tested, and the handler is never run.
    /// OpenSubKey answers null when the key is absent, which reads as not installed.
    /// </summary>
    private const string Handler = @"Software\Classes\iwl\shell\open\command";

    /// <summary>Whether the desktop is installed — the `iwl` handler is registered.</summary>
    public static bool IsInstalled =>
        Registry.CurrentUser.OpenSubKey(Handler) is not null
        || Registry.LocalMachine.OpenSubKey(Handler) is not null;

    /// <summary>
    ///  The `iwl:` link that opens a document,
    ///  <c>iwl:dms=…&amp;&amp;lib=…&amp;&amp;num=…</c>.
    /// </summary>
    public static string Link(string server, string documentId)
    {
        // When server parses as an absolute URI, only its host is kept and the scheme, port and
        // path are dropped. Otherwise it is used as given with trailing slashes trimmed, so
        // "dms01/" becomes "dms01".
        var host = Uri.TryCreate(server, UriKind.Absolute, out var uri) ? uri.Host : server.TrimEnd('/');

        // The id is read as library, then '!', then the number, with an optional '.' suffix. Only
        // the first '!' splits it, so any later '!' stays in the number part.
        var bang = documentId.IndexOf('!', StringComparison.Ordinal);
        // The library is empty both when there is no '!' (index -1) and when '!' is the first
        // character (index 0). An empty library is still written into the link.
        var library = bang > 0 ? documentId[..bang] : string.Empty;
        // Both cases still slice at bang + 1. With no '!' that keeps the whole id, and with a
        // leading '!' it skips just that character. The first '.' ends the number and everything
        // after it is dropped. So "LIB!123.4" gives lib=LIB, num=123, and "123.4" gives an empty
        // lib with num=123.
        var number = documentId[(bang + 1)..].Split('.')[0];

        // The three fields are joined with "&&" and inserted as they are, with no escaping.
        return $"iwl:dms={host}&&lib={library}&&num={number}";
    }
}
