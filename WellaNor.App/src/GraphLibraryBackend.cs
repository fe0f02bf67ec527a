/*
 * Serves a SharePoint folder, named by an https URL, as a template library through Microsoft
 * Graph. The factory checks the URL and builds a backend that holds a SharePoint service, a
 * tree-file path, a new GraphThrottle and the factory's shared download HttpClient. OpenAsync gets
 * a Graph client, resolves the folder and wraps both in a Session. The session lists children
 * either from the refreshed tree or live from the folder. It reads files first through a download
 * URL known to the tree and then through Graph, and it writes, creates, deletes and probes for
 * write access at paths relative to the resolved folder.
 */
using Microsoft.Graph;
using Lornetec.HttpListener.Create.Extensibility;
using Lornetec.HttpListener.Create.Services;
using Lornetec.Dms.SharePoint;
using Configuration = Lornetec.HttpListener.Create.Configuration;

namespace WellaNor.App;

/// <summary>A template library held in SharePoint, read through Microsoft Graph.</summary>
sealed class GraphLibraryBackend : ITemplateLibraryBackend
{
    readonly ISharePointService sharePoint;
    readonly string folderUrl;
    /// <summary>
    /// Made once per backend from the folder URL and tree path, and used by every session this
    /// backend opens.
    /// </summary>
    readonly GraphLibraryTree tree;
    readonly GraphThrottle throttle;
    /// <summary>
    /// Comes from the factory, which passes the same client to every backend it creates; only
    /// DownloadAsync uses it.
    /// </summary>
    readonly HttpClient downloads;

    GraphLibraryBackend(ISharePointService sharePoint, string folderUrl, string treePath, GraphThrottle throttle,
        HttpClient downloads)
    {
        this.sharePoint = sharePoint;
        this.folderUrl = folderUrl;
        this.tree = new GraphLibraryTree(folderUrl, treePath);
        this.throttle = throttle;
        this.downloads = downloads;
    }

    public string Description => folderUrl;

    public bool NeedsMicrosoft365 => true;

    /// <summary>
    /// Asks for a Graph client without prompting, and for a read-only one unless forWrite is set.
    /// With no client, a read open returns null rather than failing, while a write open throws with
    /// sign-in guidance.
    /// </summary>
    public async Task<ITemplateLibrarySession> OpenAsync(bool forWrite, CancellationToken cancellationToken)
    {
        var client = await sharePoint.GetGraphClient(
            promptedAllowed: false,
            readOnly: !forWrite).ConfigureAwait(false);

        if (client is null)
        {
            if (forWrite)
            {
                throw new Configuration.LibraryWriteException(
                    "Sign in to Microsoft 365 from the WellaNor tray icon to publish.");
            }

            return null;
        }

        // If resolving the folder fails, no session exists yet to own the client, so it is
        // disposed here before the exception is rethrown.
        try
        {
            var folder = await GraphLibraryFolder.OpenAsync(client, folderUrl, cancellationToken)
                .ConfigureAwait(false);
            return new Session(client, folder, this);
        }
        catch
        {
            client.Dispose();
            throw;
        }
    }

    sealed class Session : ITemplateLibrarySession, Configuration.ILibrarySource
    {
        readonly Microsoft.Graph.GraphServiceClient client;
        readonly GraphLibraryFolder folder;
        readonly GraphLibraryBackend backend;
        /// <summary>
        /// Each root listing sets this from the tree refresh, and it stays in force for later
        /// subfolder listings in the same session. Until a root listing succeeds from the tree,
        /// every listing is read live from the folder.
        /// </summary>
        bool recovered;

        public Session(Microsoft.Graph.GraphServiceClient client, GraphLibraryFolder folder, GraphLibraryBackend backend)
        {
            this.client = client;
            this.folder = folder;
            this.backend = backend;
        }

        public string Description => backend.Description;

        public async Task<IReadOnlyList<Configuration.LibraryItem>> ChildrenAsync(
            string folderId, CancellationToken cancellationToken)
        {
            // A null folderId stands for the library root, and only a root listing refreshes the
            // tree.
            if (folderId is null)
            {
                recovered = await backend.tree.RefreshAsync(
                    client, folder, backend.throttle, cancellationToken).ConfigureAwait(false);
            }

            if (recovered)
            {
                return backend.tree.Children(folderId);
            }

            // On the live path, items with no id or no name are dropped. Folders get no stamp, and
            // files use CTag with ETag as the fallback, so a file with a null CTag is stamped with
            // its ETag.
            var children = await folder.ChildrenAsync(
                folderId, backend.throttle, cancellationToken).ConfigureAwait(false);

            var items = new List<Configuration.LibraryItem>();
            items.AddRange(children
                .Where(item => item.Id is not null && item.Name is not null)
                .Select(item => new Configuration.LibraryItem(
                    item.Id,
                    item.Name,
                    IsFolder: item.Folder is not null,
                    Stamp: item.Folder is null ? (item.CTag ?? item.ETag) : null)));
            return items;
        }

        /// <remarks>
        /// A download address known from the library tree is tried first; when there is
        /// none, or it gives nothing back, the file is read through Graph.
        /// </remarks>
        public async Task<Stream> OpenAsync(Configuration.LibraryItem file, CancellationToken cancellationToken)
        {
            // The direct download and the Graph fallback are handed to the throttle together as
            // one attempt, so a SharePointThrottledException from DownloadAsync is raised inside
            // the throttle's run.
            async Task<Stream> fromTreeOrFolder(CancellationToken token)
            {
                var url = backend.tree.DownloadUrlOf(file.Id);
                // A null result from DownloadAsync falls through to the Graph read, just as a
                // missing URL does.
                if (url is not null && await DownloadAsync(url, token).ConfigureAwait(false) is { } downloaded)
                {
                    return downloaded;
                }

                // The Graph stream is disposed once it has been copied into the buffer.
                await using var content = await folder.OpenAsync(file.Id, file.Name, token).ConfigureAwait(false);
                return await BufferAsync(content, token).ConfigureAwait(false);
            }

            try
            {
                return await backend.throttle.RunAsync(fromTreeOrFolder, cancellationToken).ConfigureAwait(false);
            }
            catch (Microsoft.Kiota.Abstractions.ApiException error)
            {
                throw new System.IO.IOException(
                    $"SharePoint did not return {file.Name} ({error.ResponseStatusCode}): {error.Message}", error);
            }
            catch (TaskCanceledException error) when (error.InnerException is TimeoutException &&
                                                      !cancellationToken.IsCancellationRequested)
            {
                throw new System.IO.IOException(
                    $"SharePoint did not return {file.Name} in time.", error);
            }
        }

        /// <summary>
        /// Every read, direct or through Graph, is buffered under a cap of 256 × 1024 × 1024 =
        /// 268,435,456 bytes.
        /// </summary>
        static async Task<Stream> BufferAsync(Stream content, CancellationToken cancellationToken)
            => await SizeLimits.BufferAsync(content, 256L * 1024 * 1024, "A file in the library",
                cancellationToken).ConfigureAwait(false);

        public Task<string> RefusalAsync(CancellationToken cancellationToken)
            => ProbeAsync(".create-write-check", cancellationToken);

        /// <summary>
        /// The folder id becomes a path segment, so folder "a" is probed at
        /// "a/.create-write-check".
        /// </summary>
        public Task<string> RefusalAsync(string folderId, CancellationToken cancellationToken)
            => ProbeAsync($"{folderId}/.create-write-check", cancellationToken);

        /// <summary>Proves write permission without leaving anything behind.</summary>
        /// <remarks>
        /// An upload session is opened at the probe's path and abandoned at once.
        /// </remarks>
        async Task<string> ProbeAsync(string probe, CancellationToken cancellationToken)
        {
            try
            {
                // The upload session asks for replace on conflict, so a probe file already at that
                // path does not make the probe fail.
                var session = await item(probe)
                    .CreateUploadSession.PostAsync(
                        new Microsoft.Graph.Drives.Item.Items.Item.CreateUploadSession
                            .CreateUploadSessionPostRequestBody
                        {
                            Item = new Microsoft.Graph.Models.DriveItemUploadableProperties
                            {
                                AdditionalData = new Dictionary<string, object>
                                {
                                    ["@microsoft.graph.conflictBehavior"] = "replace"
                                }
                            }
                        },
                        cancellationToken: cancellationToken)
                    .ConfigureAwait(false);

                // Deleting the upload URL abandons the session before any bytes are sent. The
                // response is disposed unread, and its status is not checked.
                if (session?.UploadUrl is { } uploadUrl)
                {
                    using var http = new HttpClient();
                    using var cancel = await http.DeleteAsync(new Uri(uploadUrl), cancellationToken).ConfigureAwait(false);
                }

                // Null means no refusal, so the caller may write.
                return null;
            }
            catch (Microsoft.Graph.Models.ODataErrors.ODataError error) when (
                error.ResponseStatusCode == 403 || error.Error?.Code == "accessDenied")
            {
                return "You can read the template library but not publish to it. " +
                       "Ask whoever runs it for write access.";
            }
        }

        public Task WriteAsync(string path, byte[] content, CancellationToken cancellationToken)
            => WriteAsync(path, content, onlyIfAbsent: false, cancellationToken);

        /// <returns>False when a file already exists at the path and was left untouched.</returns>
        /// <remarks>
        /// Exclusivity has to be asked for rather than presumed: the simple
        /// upload defaults to replacing whatever is there.
        /// </remarks>
        public Task<bool> CreateAsync(string path, byte[] content, CancellationToken cancellationToken)
            => WriteAsync(path, content, onlyIfAbsent: true, cancellationToken);

        /// <remarks>
        /// Removing an entry that is already gone is not a failure.
        /// </remarks>
        public async Task DeleteAsync(string path, CancellationToken cancellationToken)
        {
            try
            {
                await item(path)
                    .DeleteAsync(cancellationToken: cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (Microsoft.Graph.Models.ODataErrors.ODataError error) when (
                error.ResponseStatusCode == 404)
            {
            }
        }

        /// <summary>
        /// Every path resolves relative to the resolved library folder's drive item, on that
        /// folder's drive.
        /// </summary>
        Microsoft.Graph.Drives.Item.Items.Item.DriveItemItemRequestBuilder item(string path)
            => client.Drives[folder.DriveId].Items[folder.ItemId].ItemWithPath(path);

        /// <summary>
        /// Both public write methods come here. For an exclusive create, conflictBehavior=fail is
        /// appended to the PUT URL after "&amp;" if the URL already has a query and after "?" if
        /// not. The stream is used at that point only to build the request information.
        /// </summary>
        async Task<bool> WriteAsync(string path, byte[] content, bool onlyIfAbsent, CancellationToken cancellationToken)
        {
            using var stream = new System.IO.MemoryStream(content);
            var request = item(path).Content;

            if (onlyIfAbsent)
            {
                var address = request.ToPutRequestInformation(stream).URI.ToString();
                request = request.WithUrl(
                    address + (address.Contains('?') ? "&" : "?") + "@microsoft.graph.conflictBehavior=fail");
            }

            try
            {
                await request
                    .PutAsync(stream, cancellationToken: cancellationToken)
                    .ConfigureAwait(false);
                return true;
            }
            catch (Microsoft.Graph.Models.ODataErrors.ODataError error) when (
                onlyIfAbsent && error.ResponseStatusCode == 409)
            {
                return false;
            }
            catch (Microsoft.Graph.Models.ODataErrors.ODataError error)
            {
                throw new Configuration.LibraryWriteException(
                    error.Error?.Code == "accessDenied"
                        ? "You can read the template library but not publish to it. " +
                          "Ask whoever runs it for write access."
                        : error.Message);
            }
        }

        /// <summary>
        /// The session owns the client that OpenAsync handed to it.
        /// </summary>
        public void Dispose() => client.Dispose();

        /// <remarks>
        /// An unsuccessful answer gives null, so that the caller falls back to reading
        /// the file through Graph; throttling is reported to the throttle instead.
        /// </remarks>
        async Task<Stream> DownloadAsync(string url, CancellationToken cancellationToken)
        {
            using var response = await backend.downloads
                .GetAsync(new Uri(url), HttpCompletionOption.ResponseHeadersRead, cancellationToken)
                .ConfigureAwait(false);

            // 429 and 503 throw with the Retry-After delta, which is null when the header is
            // missing or gives a date, so the throttle sees them. Other unsuccessful statuses
            // return null.
            switch (response.StatusCode)
            {
                case System.Net.HttpStatusCode.TooManyRequests:
                case System.Net.HttpStatusCode.ServiceUnavailable:
                    var retry = response.Headers.RetryAfter;
                    throw new SharePointThrottledException(retry?.Delta);
            }

            if (!response.IsSuccessStatusCode)
            {
                return null;
            }

            // Because only the headers were awaited, the body streams straight into the
            // size-limited buffer, and the response is disposed once buffering is done.
            await using var buffered = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
            return await BufferAsync(buffered, cancellationToken).ConfigureAwait(false);
        }
    }

    public sealed class Factory : ITemplateLibraryBackendFactory
    {
        ISharePointService sharePoint;
        string treePath;
        Func<TimeSpan, Task> wait;
        Func<string, ISharePointService> connections;
        readonly HttpClient downloads;

        public Factory(ISharePointService sharePoint, string treePath = null, HttpMessageHandler downloads = null,
            Func<TimeSpan, Task> wait = null, Func<string, ISharePointService> connections = null)
        {
            this.sharePoint = sharePoint;
            this.treePath = treePath;
            this.wait = wait;
            this.connections = connections;
            // A client built on an injected handler leaves that handler undisposed, so its owner
            // keeps control of it. Every backend this factory creates shares this one client.
            this.downloads = downloads is null ? new HttpClient() : new HttpClient(downloads, disposeHandler: false);
        }

        public string Id => "sharepoint";

        public string Label => "SharePoint";

        public ITemplateLibraryBackend Create(string location)
        {
            // Only absolute https URLs are accepted; an http URL or a relative path returns null.
            if (!Uri.TryCreate(location, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps)
            {
                return null;
            }

            // Each backend gets its own GraphThrottle, built with the factory's wait function.
            return new GraphLibraryBackend(sharePoint, location, treePath, new GraphThrottle(wait), downloads);
        }

        /// <remarks>
        /// A place that names a connection is served by that connection's service when
        /// one is found, and by the profile-wide service otherwise. A place with its own
        /// state folder keeps its tree file there.
        /// </remarks>
        public ITemplateLibraryBackend Create(string location, LibraryPlace place)
        {
            if (!Uri.TryCreate(location, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps)
            {
                return null;
            }

            // Falls back to the profile-wide service when the place names no connection, when
            // connections is null, or when the lookup returns null.
            var service = (place.Connection is not null ? connections?.Invoke(place.Connection) : null) ??
                          sharePoint;

            // Without a state folder, the factory-wide tree path is used, which may itself be
            // null.
            var statePath = place.StateFolder is not null
                ? System.IO.Path.Combine(place.StateFolder, "library-tree.json")
                : treePath;

            return new GraphLibraryBackend(service, location, statePath, new GraphThrottle(wait), downloads);
        }
    }
}
