using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Lornetec.Dms.Imanage;
using Lornetec.Dms.Imanage.Models;
using Lornetec.Dms.Imanage.Rest;
using Lornetec.HttpListener.Create;
using Lornetec.HttpListener.Create.Services;

namespace WellaNor.App
{
    internal sealed partial class ImanageConnection : ISystemConnection, IImanageWork
    {
        /// <summary>
        /// The name the server knows <paramref name="library"/> by, looked up among the accessible
        /// libraries; the name as given when it is empty or matches none.
        /// </summary>
        private async Task<string> ResolveLibraryAsync(string token, string library, CancellationToken cancellationToken)
        {
            // An empty name skips the lookup, so no server call is made.
            if (library.Length == 0)
            {
                return library;
            }
            // A cached list is used when there is one; otherwise libraries are fetched.
            IReadOnlyList<LibraryInfo> libraries = _listedLibraries
                ?? (await LibrariesAndUserAsync(token, cancellationToken).ConfigureAwait(false)).Libraries;
            // When no accessible library matches, the name is passed on as given.
            return Identify(libraries, library) ?? library;
        }

        /// <summary>
        /// The libraries the user can reach, one per name, and the user's id; a non-empty list is
        /// kept for later lookups.
        /// </summary>
        private async Task<(IReadOnlyList<LibraryInfo> Libraries, string UserId)> LibrariesAndUserAsync(
            string token,
            CancellationToken cancellationToken)
        {
            var libraryResult = await _rest.GetLibrariesAsync(token, Server, cancellationToken)
                .ConfigureAwait(false);
            var userResult = await _rest.GetUserInfoAsync(token, Server, cancellationToken)
                .ConfigureAwait(false);
            string userId = userResult.Item1;
            // Blank names are dropped, and names differing only by case count as one, keeping the
            // first listed.
            IReadOnlyList<LibraryInfo> accessible = libraryResult is ImanageSuccess<LibraryInfo[]> libraries
                ? [.. libraries.Result
                    .Where(info => !string.IsNullOrWhiteSpace(info.Name))
                    .DistinctBy(info => info.Name, StringComparer.OrdinalIgnoreCase)]
                : Array.Empty<LibraryInfo>();
            // An empty result is not cached, so a failed or empty read is tried again on the next
            // lookup.
            if (accessible.Count > 0)
            {
                _listedLibraries = accessible;
            }
            return (accessible, userId);
        }

        /// <summary>
        /// Files <paramref name="name"/> as a new folder in the workspace and returns it, under the
        /// server's name for it when it gives one.
        /// </summary>
        private async Task<ImanageFolder> CreateWorkspaceFolderAsync(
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
                // Any result that is not a success is reported as a failure naming the folder.
                throw Refused($"make a {name} folder in the matter's workspace", (ImanageFailure)children, null);
            }
            // An empty name from the server falls back to the requested name.
            return new ImanageFolder(success.Result.Id, success.Result.Name.Length > 0 ? success.Result.Name : name);
        }

        /// <summary>
        /// The workspaces of the matters in this user's My Matters, at most 50 of them.
        /// </summary>
        private async Task<IReadOnlyList<ImanageWorkspace>> MyMattersAsync(string library, CancellationToken cancellationToken)
        {
            string userId = await UserIdAsync(cancellationToken).ConfigureAwait(false);
            // With no user id, there are no matters to list, so none are returned rather than an
            // error raised.
            if (userId == null)
            {
                return Array.Empty<ImanageWorkspace>();
            }
            string token = await GetValidAccessTokenAsync(cancellationToken).ConfigureAwait(false);
            library = await ResolveLibraryAsync(token, library, cancellationToken).ConfigureAwait(false);
            var response = await _rest
                .GetMyMattersAsync(token, Server, library, userId, cancellationToken)
                .ConfigureAwait(false);
            if (response is not ImanageSuccess<string[]> mine)
            {
                throw Refused("read your My Matters", (ImanageFailure)response, library);
            }
            var workspaces = new List<ImanageWorkspace>();

            // Only the first 50 ids are read, one at a time and in order. Ids whose workspace
            // comes back null are skipped, so fewer than 50 may be returned.
            foreach (string id in mine.Result.Take(50))
            {
                var workspace = await WorkspaceAsync(id, cancellationToken).ConfigureAwait(false);
                if (workspace != null)
                {
                    workspaces.Add(workspace);
                }
            }
            return workspaces;
        }

        /// <summary>
        /// Reads who the token belongs to and records it as the signed-in account, clearing any problem.
        /// </summary>
        private async Task ReadSignedInAsync(string token, CancellationToken cancellationToken)
        {
            var vidp = await Task.Run(() => AccountOf(token), cancellationToken).ConfigureAwait(false);
            // A blank identity still marks the user as signed in, under a generic label.
            SignedInAs = string.IsNullOrWhiteSpace(vidp) ? "your iManage account" : vidp;
            Problem = null;
        }

        /// <summary>
        /// The document's id with its latest version number, or the id as given when it cannot be
        /// parsed or its versions cannot be read.
        /// </summary>
        private async Task<string> VersionedDocumentIdAsync(
            string documentId,
            string token,
            CancellationToken cancellationToken)
        {
            var descriptor = ParseFileDescriptor(documentId);

            // An id that cannot be parsed is returned without a server call.
            if (descriptor == null)
            {
                return documentId;
            }
            var response = await _rest.GetVersionsAsync(token, Server, descriptor, cancellationToken)
                .ConfigureAwait(false);
            // The highest version number is used, whatever its place in the list. For versions 1,
            // 3 and 2 of document 1234 in LIB, this gives "LIB!1234.3". Invariant culture keeps
            // the number free of group separators.
            if (response is ImanageSuccess<ImanageVersionInfo[]> {Result: {Length: > 0} versions}) {
                return string.Create(
                    CultureInfo.InvariantCulture,
                    $"{descriptor.Library}!{descriptor.DocumentId}.{versions.Max(version => version.VersionNumber)}");
            }

            // A success with no versions returns the id silently; only a failure is logged.
            if (response is ImanageFailure failure)
            {
                _log.Warn($"{Label}: version history refused, HTTP {((failure.HttpStatus.HasValue ? failure.HttpStatus.GetValueOrDefault().ToString(CultureInfo.InvariantCulture) : null) ?? "none")}, " + $"iManage code {failure.ErrorCode ?? "none"}; reading the version filed.");
            }

            return documentId;
        }
    }
}
