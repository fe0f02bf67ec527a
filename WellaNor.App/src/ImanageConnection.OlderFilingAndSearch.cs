/*
 * Moves documents and workspace data between the app and iManage. FileAsync writes a document's
 * bytes to a temporary folder under a filesystem-safe name, passes that path to a caller-supplied
 * upload, and turns the reply into the new document's number or an exception. ReadAsync,
 * SearchAsync and SearchEditedSinceAsync each get an access token first, call the shared
 * connection, and project each returned workspace. A failure reply is rethrown through Misfile.
 */
using log4net;

using Lornetec.Ioc;
using Lornetec.Logging;
using Lornetec.Misc;
using Lornetec.CloudLogging.Interfaces;
using Lornetec.Dms.Imanage;
using Lornetec.Dms.Imanage.CefAuth;
using Lornetec.Dms.Imanage.Config;
using Lornetec.Dms.Imanage.Models;
using Lornetec.Dms.Imanage.Rest;
using Lornetec.Dms.Imanage.Store;
using Lornetec.HttpListener.Create;
using Lornetec.HttpListener.Create.App;
using Lornetec.HttpListener.Create.Services;
using Lornetec.WPF;

namespace WellaNor.App;

internal sealed partial class ImanageConnection : ISystemConnection, IImanageWork
{
    /// <summary>
    /// The upload must finish reading the file before its task completes, because the staging
    /// folder is deleted in the finally block whether the upload succeeds or throws. The profile
    /// must contain a "name" entry, or the indexer throws before anything is written.
    /// </summary>
    public async Task<string> FileAsync(IReadOnlyDictionary<string, string> profile, byte[] docx, Func<string, Task<ImanageResponse<ImanageSimplifiedDocument>>> upload, string doing)
    {
        string temp = Path.GetTempPath();
        // A GUID-named subfolder for each call keeps concurrent filings apart, even when two
        // documents share a name.
        string staging = Path.Combine(temp, $"wellanor-{Guid.NewGuid():N}");

        // A filesystem rejects characters that iManage accepts in a name
        // (a colon, for one, which Windows will not put in a filename).
        string safe = new string(profile["name"].Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray()).Trim().TrimEnd('.');
        // A cleaned name that is empty, or longer than 120 characters, falls back to "document".
        // For example, a name of "..." trims to an empty string and is filed as document.docx.
        string name = safe.Length is > 0 and <= 120 ? safe : "document";

        // The extension defaults to docx when the profile has none.
        string path = Path.Combine(staging, $"{name}.{profile.GetValueOrDefault("extension", "docx")}");

        try
        {
            Directory.CreateDirectory(staging);

            // Through to disk and closed before the upload reads it.
            await System.IO.File.WriteAllBytesAsync(path, docx).ConfigureAwait(false);

            var filed = await upload(path).ConfigureAwait(false);

            switch (filed)
            {
                // A success counts only when it carries a non-empty Id. A success with a null or
                // empty Id falls through to the default case.
                case ImanageSuccess<ImanageSimplifiedDocument> { Result.Id: { Length: > 0 } number }:
                    return number;

                case ImanageFailure failure:
                    throw Misfile(doing, failure);

                default:
                    throw new ImanageRefusedException("iManage took the document but did not say its number.");
            }
        }
        finally
        {
            // Recursive, because the staged file is still inside the folder.
            Directory.Delete(staging, recursive: true);
        }
    }

    public async Task<ImanageWorkspace> ReadAsync(string workspaceId, CancellationToken cancellationToken)
    {
        string token = await AccessTokenAsync(cancellationToken).ConfigureAwait(false);

        var result = await connection.GetWorkspaceAsync(token, host: Server, database: LibraryOf(workspaceId), workspaceId, cancellationToken).ConfigureAwait(false);

        // Any reply other than a success is reported through Misfile, with a description of what
        // was being attempted.
        if (result is not ImanageSuccess<WorkspaceInfo> info)
            throw Misfile("read the matter's workspace", (ImanageFailure)result);

        return Projection(info.Result);
    }

    public async Task<IReadOnlyList<ImanageWorkspace>> SearchAsync(ImanageWorkspaceSearch search, string library, CancellationToken cancellationToken)
    {
        string token = await AccessTokenAsync(cancellationToken).ConfigureAwait(false);

        // The resolved library replaces the caller's value, so both the search and the log line
        // use it.
        string resolved = await ResolveLibraryAsync(token, library, cancellationToken).ConfigureAwait(false);
        library = resolved;

        // Only criteria that are set are sent, so with none set the search runs with an empty
        // field map.
        var fields = new Dictionary<string, string>(StringComparer.Ordinal);

        if (search.Custom1 is not null) fields["custom1"] = search.Custom1;
        if (search.Custom2 is not null) fields["custom2"] = search.Custom2;
        if (search.Name is not null) fields["name"] = search.Name;

        var all = new List<ImanageWorkspace>();
        // Ids are compared without regard to case. A workspace already seen on an earlier page is
        // dropped rather than added twice.
        var idsSeen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        const int page = 500;

        // Pages of 500 are requested until one adds nothing new, with the offset capped at
        // 100,000, which allows at most 200 requests.
        for (int offset = 0; offset < 100_000; offset += page)
        {
            var response = await connection.SearchWorkspacesAsync(token, Server, library, fields, page, offset, cancellationToken).ConfigureAwait(false);

            if (response is not ImanageSuccess<WorkspaceInfo[]> success)
                throw Misfile("search workspaces", (ImanageFailure)response, library);

            var returned = success.Result.Where(w => idsSeen.Add(w.Id)).ToList();
            all.AddRange(returned.Select(w => Projection(w)));

            // If the server repeats its last page, every id on it is already seen, so the count is
            // zero and the loop stops.
            if (returned.Count == 0) break;
        }

        logger.Info($"{Label}: {all.Count} workspaces in {library} for [{string.Join(", ", fields.Keys)}]");

        return all;
    }

    public async Task<IReadOnlyList<ImanageWorkspace>?> SearchEditedSinceAsync(ImanageWorkspaceSearch search, DateTimeOffset since, string library, CancellationToken cancellationToken)
    {
        string token = await AccessTokenAsync(cancellationToken).ConfigureAwait(false);

        library = await ResolveLibraryAsync(token, library, cancellationToken).ConfigureAwait(false);

        // This is a single request for up to 500 changes, with no paging.
        var response = await connection.SearchWorkspacesEditedSinceAsync(token, Server, library, since, limit: 500, cancellationToken).ConfigureAwait(false);

        if (response is not ImanageSuccess<WorkspaceChanges> success)
            throw Misfile("search workspaces edited since the last sync", (ImanageFailure)response, library);

        logger.Info($"{Label}: {success.Result.Workspaces.Length} workspaces in {library} edited since {since.UtcDateTime:yyyy-MM-ddTHH:mm:ss.fffZ}{(success.Result.Overflow ? ", and more" : string.Empty)}");

        // When more changes exist than were returned, null is returned instead of a partial list,
        // so the caller can tell it apart from an empty result.
        if (success.Result.Overflow)
            return null;

        var all = new List<ImanageWorkspace>();
        all.AddRange(success.Result.Workspaces.Select(w => Projection(w)));

        return all;
    }
}
