/*
 * Opens native pickers and reads documents, profiles and recent workspaces from a document
 * management server. Each public method first awaits Session for a session, then either runs a
 * blocking native dialog on a worker thread or awaits an Api call against Server. Success and
 * failure come back as wrapper types: failures are turned into exceptions by Failed, and other
 * responses become null. Document bytes pass through a temporary file that is deleted afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Lornetec.Dms.Imanage;
using Lornetec.Dms.Imanage.Adapters;
using Lornetec.Dms.Imanage.Models;
using Lornetec.HttpListener.Create.Services;

using WorkspaceInfo = Lornetec.Dms.Imanage.Rest.WorkspaceInfo;

#nullable enable

namespace WellaNor.App;

internal sealed partial class ImanageConnection : ISystemConnection, IImanageWork
{
    #region ISystemConnection - finding a document ----------------------------------------------

    public async Task<ImanageDocument?> ProfileAsync(string start, CancellationToken cancellationToken)
    {
        var session = await Session(cancellationToken).ConfigureAwait(false);
        // The native dialog blocks, so it runs on a worker thread; the token can only keep the
        // task from starting, not close a dialog already shown.
        var response = await Task.Run(() => Native.EditProfile(start, session, "Save to"), cancellationToken).ConfigureAwait(false);

        if (response is ImanageSuccess<ImanageFileDescriptor> { Result: var descriptor })
        {
            // For library "L", document 42 and version 3 the ID is "L!42.3"; without a version it
            // is "L!42".
            var id = descriptor.Version is { } version ? $"{descriptor.Library}!{descriptor.DocumentId}.{version}" : $"{descriptor.Library}!{descriptor.DocumentId}";

            return new ImanageDocument(id, descriptor.OriginalFileName.ToString());
        }

        if (response is ImanageFailure failure) throw Failed("open the file picker", failure);

        // A response that is neither success nor failure ends as null instead of an exception.
        return null;
    }

    public async Task<string?> PickFolderAsync(string start, CancellationToken cancellationToken)
    {
        var session = await Session(cancellationToken).ConfigureAwait(false);
        var response = await Task.Run(() => Native.PickFolder(start, session), cancellationToken).ConfigureAwait(false);

        // Only the second element of the picked pair is returned to the caller.
        if (response is ImanageSuccess<(string, string)> { Result: var picked }) return picked.Item2;

        if (response is ImanageFailure failure) throw Failed("open the folder picker", failure);

        return null;
    }

    public async Task<ImanageProfile?> DocumentProfileAsync(string documentId, CancellationToken cancellationToken)
    {
        var session = await Session(cancellationToken).ConfigureAwait(false);

        var credit = Descriptor(documentId);
        // When Descriptor yields null for the ID, the server is never asked.
        if (credit == null) return null;

        var response = await Api.GetDocumentProfileAsync(session, Server, credit.Library, documentId, cancellationToken).ConfigureAwait(false);
        // Only the two custom fields are kept; any other response is logged and gives null instead
        // of throwing.
        if (response is ImanageSuccess<IImanageDocumentInfo> { Result: var info }) return new ImanageProfile(info.Custom1, info.Custom2);

        Logger.Info($"{Label}: the document's profile was not read; its DocID goes without the client and matter.");
        return null;
    }

    public async Task<byte[]> DocumentAsync(string documentId, CancellationToken cancellationToken)
    {
        var session = await Session(cancellationToken).ConfigureAwait(false);
        var resolved = await ResolveAsync(session, documentId, cancellationToken).ConfigureAwait(false);

        // The "N" GUID format gives 32 hex digits, so concurrent calls get distinct file names.
        var path = Path.Combine(Path.GetTempPath(), $"wellanor-{Guid.NewGuid():N}.docx");
        try
        {
            var error = await Api.GetDocumentAsync(session, Server, resolved, Query(resolved), path, cancellationToken).ConfigureAwait(false);
            if (error is ImanageFailure failure) throw Failed("read", failure);

            return await File.ReadAllBytesAsync(path, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // Runs even when the download or read throws, so no temporary copy is left behind.
            File.Delete(path);
        }
    }
    #endregion

    #region The picker handler ------------------------------------------------------------------

    public async Task<IReadOnlyList<ImanageWorkspace>> RecentWorkspacesAsync(string library, CancellationToken cancellationToken)
    {
        var session = await Session(cancellationToken).ConfigureAwait(false);
        // The resolved library replaces the argument and is used both for the request and for the
        // error message.
        library = await LibraryAsync(session, library, cancellationToken).ConfigureAwait(false);

        var response = await Api.GetRecentWorkspacesAsync(session, Server, library, 25, cancellationToken).ConfigureAwait(false);
        if (response is not ImanageSuccess<WorkspaceInfo[]> { Result: var recent }) throw Failed("read your recent workspaces", (ImanageFailure)response, library);

        var list = new List<ImanageWorkspace>();
        list.AddRange(recent.Select(ToWorkspace));

        return list;
    }
    #endregion
}
