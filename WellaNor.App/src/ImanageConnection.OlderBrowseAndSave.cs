/*
 * Implements the iManage operations the Create listener calls: listing and searching workspaces,
 * folders and documents, checking that a document exists, and saving a document as a new file or a
 * new version. Each method gets a token from EnsureTokenAsync, calls the REST client, and turns a
 * non-success response into an exception through CreateException. Workspace search and new-file
 * saves first replace the caller's library with the one ResolvePrimaryLibraryAsync returns. The
 * two save paths share CreateDocumentAsync, handing it a lambda that does the actual upload with
 * the token and library already in hand.
 */
using System.Diagnostics.CodeAnalysis;
using Lornetec.Ioc.Abstractions;
using Lornetec.HttpListener.Create.Configuration;
using Lornetec.HttpListener.Create.Services;
using Lornetec.Dms.Imanage;
using Lornetec.Dms.Imanage.Adapters;
using Lornetec.Dms.Imanage.Models;
using Lornetec.Dms.Imanage.Options;
using Lornetec.Dms.Imanage.Rest;
using Lornetec.Dms.Imanage.Util;
using Lornetec.Dms.Windows;

namespace WellaNor.App;

/// <summary>
/// The iManage side of Create: the <see cref="IImanageWork"/> service the Create HTTP listener calls for
/// workspaces/folders, document lookups and the file / new-version save paths.
/// </summary>
internal sealed partial class ImanageConnection : ISystemConnection, IImanageWork
{
    public async Task<IReadOnlyList<ImanageWorkspace>> SearchWorkspacesAsync(
        string library, string term, int limit, CancellationToken cancellationToken)
    {
        string token = await EnsureTokenAsync(cancellationToken).ConfigureAwait(false);
        // The library is resolved only after the token exists, because the resolution call needs
        // it; the resolved value is what the search and any error report use.
        library = await ResolvePrimaryLibraryAsync(token, library, cancellationToken).ConfigureAwait(false);
        // Each word of the term is searched with its first letter capitalised.
        string terms = string.Join(' ', term.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(word => FirstLetterUpper(word)));
        // Splitting with RemoveEmptyEntries and TrimEntries collapses spacing, so "acme   ltd "
        // becomes two words joined by a single space and sent under the "anywhere" key.
        var queryParams = new Dictionary<string, string>(StringComparer.Ordinal) { ["anywhere"] = terms };
        ImanageResponse<WorkspaceInfo[]> response = await _client.SearchWorkspacesAsync(
            token, Server, library, queryParams, limit: limit, offset: 0, cancellationToken)
            .ConfigureAwait(false);
        if (response is not ImanageSuccess<WorkspaceInfo[]> success)
        {
            // Any response that is not a success is reported as a failure, tagged with the
            // resolved library.
            throw CreateException("search workspaces", (ImanageFailure)response, library);
        }

        // Take(limit) caps the result even if the server returns more rows than were asked for.
        return [.. success.Result.Take(limit).Select(ToWorkspace)];
    }

    public async Task<IReadOnlyList<ImanageFolder>> GetWorkspaceFoldersAsync(string workspaceId, CancellationToken cancellationToken)
    {
        string token = await EnsureTokenAsync(cancellationToken).ConfigureAwait(false);
        ImanageResponse<WorkspaceChildInfo[]> response = await _client.GetWorkspaceChildrenAsync(
            token, Server, context: ContainerContext(workspaceId), containerId: workspaceId, cancellationToken)
            .ConfigureAwait(false);
        if (response is not ImanageSuccess<WorkspaceChildInfo[]> success)
        {
            // No library is known on this path, so none is given to the error.
            throw CreateException("list a workspace's folders", (ImanageFailure)response, null);
        }

        // Only children whose Kind is exactly "FOLDER" (case-sensitive) are kept; any other kind
        // of child is dropped.
        return [.. success.Result.Where(c => c.Kind == "FOLDER").Select(c => new ImanageFolder(c.Id, c.Name))];
    }

    public async Task<IReadOnlyList<ImanageDocument>> GetFolderDocumentsAsync(string folderId, CancellationToken cancellationToken)
    {
        string token = await EnsureTokenAsync(cancellationToken).ConfigureAwait(false);
        ImanageResponse<WorkspaceChildInfo[]> response = await _client.GetFolderDocumentsAsync(
            token, Server, context: ContainerContext(folderId), containerId: folderId, cancellationToken)
            .ConfigureAwait(false);
        if (response is not ImanageSuccess<WorkspaceChildInfo[]> success)
        {
            throw CreateException("list a folder's documents", (ImanageFailure)response, null);
        }

        // Unlike the folder listing, every child is returned with no filter on its kind.
        return [.. success.Result.Select(c => new ImanageDocument(c.Id, c.Name))];
    }

    public async Task<bool> DocumentExistsAsync(string documentId, CancellationToken cancellationToken)
    {
        string token = await EnsureTokenAsync(cancellationToken).ConfigureAwait(false);
        // An id that ParseDocumentId cannot read is refused here, before any server call.
        ImanageFileDescriptor context = ParseDocumentId(documentId)
            ?? throw new ImanageRefusedException($"{documentId} is not an iManage document id.");
        ImanageResponse<ImanageVersionInfo[]> response = await _client.GetVersionsAsync(
            token, Server, context, cancellationToken).ConfigureAwait(false);
        // Existence is inferred from the version lookup: a 404 means no document, any other
        // failure throws, and any success counts as existing, even an empty version list.
        switch (response)
        {
            case ImanageFailure failure when failure.HttpStatus == 404:
                return false;
            case ImanageFailure failure:
                throw CreateException("look up a filed document", failure, null);
            default:
                return true;
        }
    }

    public async Task<string> SaveToFileAsync(string library, string folderId, IReadOnlyDictionary<string, string> profile, byte[] docx, CancellationToken cancellationToken)
    {
        string token = await EnsureTokenAsync(cancellationToken).ConfigureAwait(false);
        library = await ResolvePrimaryLibraryAsync(token, library, cancellationToken).ConfigureAwait(false);
        // CreateDocumentAsync calls the lambda with the document it prepares from the profile and
        // bytes, and its string result is returned as is.
        return await CreateDocumentAsync("file", profile, docx,
            document => _client.SaveToFileAsync(token, Server, library, folderId, document, profile, cancellationToken))
            .ConfigureAwait(false);
    }

    public async Task<string> SaveToNewVersionAsync(string documentId, IReadOnlyDictionary<string, string> profile, byte[] docx, CancellationToken cancellationToken)
    {
        string token = await EnsureTokenAsync(cancellationToken).ConfigureAwait(false);
        // No library is resolved here; the document id alone identifies where the new version
        // goes.
        return await CreateDocumentAsync("file a new version", profile, docx,
            document => _client.SaveToNewVersionAsync(token, Server, documentId, document, profile, cancellationToken))
            .ConfigureAwait(false);
    }
}
