using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Lornetec.HttpListener.Create.Configuration;
using log4net;
using Microsoft.Graph;
using Microsoft.Graph.Drives.Item.Items.Item.Delta;
using Microsoft.Graph.Models;
using Microsoft.Graph.Models.ODataErrors;
using Microsoft.Kiota.Abstractions.Serialization;

namespace WellaNor.App;

/// <summary>
///     Make a library's folders appear locally.<br />
///     This remembers what the library looked like the last time and asks for changes; when the library has not changed a
///     page of files and folders can be answered from memory.<br />
///     Each run runs its own tree. The list of last time is saved between runs, so a relaunch only confers with the library
///     alone.<br />
///     The link of each place is held only for about 45 minutes, because the link of a single download only lives a short
///     while.
/// </summary>
internal sealed partial class GraphLibraryTree
{
    // The properties Graph keeps for a node.
    private static readonly string[] FieldsWanted =
    [
        "id",
        "name",
        "cTag",
        "eTag",
        "file",
        "folder",
        "deleted",
        "parentReference",
        "content.downloadUrl"
    ];

    private static readonly TimeSpan DownloadUrlLifetime = TimeSpan.FromMinutes(45);

    private static readonly ILog Log = LogManager.GetLogger(typeof(GraphLibraryTree));


    /// <summary>
    ///     The place of every file and folder met in the library.
    /// </summary>
    private readonly Dictionary<string, Node> _nodes;

    private readonly string _statePath;
    private readonly string _thisLocation;

    // The place of every file and of every folder, by where it is.
    private ILookup<string?, LibraryItem>? _children;
    private string? _deltaLink;

    private bool _mustRebuild;

    // The folder the listing is rooted at.
    private string? _root;

    public GraphLibraryTree(string location, string statePath)
    {
        _nodes = [];
        _thisLocation = location;
        _statePath = statePath;
    }

    /// <summary>
    ///     Ask Graph what the library looks like now, from `folder` down.<br />
    ///     The first time it brings the whole library.
    ///     Every time after that it brings only what was done to the library since.<br />
    ///     When anything changed, what is kept is saved.
    /// </summary>
    private async Task PullChangesAsync(
        GraphServiceClient graph, GraphLibraryFolder folder, GraphThrottle throttle,
        CancellationToken cancellationToken)
    {
        DeltaGetResponse? response;

        var delta = graph.Drives[folder.DriveId].Items[folder.ItemId]
            .Delta;
        response = await throttle
            .RunAsync(
                token => _deltaLink is null
                    ? delta.GetAsDeltaGetResponseAsync(request => { request.QueryParameters.Select = FieldsWanted; },
                        cancellationToken: token)
                    : delta.WithUrl(_deltaLink)
                        .GetAsDeltaGetResponseAsync(cancellationToken: token),
                cancellationToken)
            .ConfigureAwait(false);

        // A first listing always counts as a change.
        var changed = _deltaLink is null;

        // A listing of ten thousand pages is taken as one that does not end.
        var followed = new HashSet<string>(StringComparer.Ordinal);
        while (response is not null)
        {
            // Only items other than the root count, so a page holding nothing but the root does
            // not mark the listing as changed.
            changed |= ApplyNodes(response, folder.ItemId) > 0;

            // A page now is not yet the whole library, and `@odata.nextLink` is where the next one is.
            var next = response.OdataNextLink;
            if (next is null)
            {
                // The link to ask the next time, as the library stands afterwards.
                _deltaLink = response.OdataDeltaLink;
                _mustRebuild = false;
                break;
            }

            // Add returns false when Graph repeats a next link, which catches a loop long before
            // the page limit.
            if (!followed.Add(next) || followed.Count >= 10_000)
            {
                // The same link again, or too many pages, means the listing would not end.
                Log.Warn($"Stopped following the library's changes after {followed.Count} pages" +
                         $"{(followed.Contains(next) ? ": Graph gave the same page twice" : string.Empty)}.");
                throw new InvalidOperationException(
                    $"The library's change listing did not end after {followed.Count} pages.");
            }

            response = await throttle.RunAsync(
                    token => delta.WithUrl(next)
                        .GetAsDeltaGetResponseAsync(cancellationToken: token),
                    cancellationToken)
                .ConfigureAwait(false);
        }

        if (changed)
        {
            // An unchanged listing writes nothing.
            SaveState();
        }
    }

    /// <summary>
    ///     Every place directly in `folderId`, or in the root when `folderId` is `null`.
    /// </summary>
    public IReadOnlyList<LibraryItem> Children(string? folderId)
    {
        lock (_nodes)
        {
            // The lookup is built lazily and kept until ApplyNodes or Reset sets it to null. A
            // folder with no children, or an unknown id, gives an empty group rather than an
            // error.
            var children = _children ??= _nodes.ToLookup(static node => node.Value.Parent, static node =>
                new LibraryItem(node.Key, node.Value.Name, node.Value.IsFolder, node.Value.Stamp));

            var list = new List<LibraryItem>();
            // The group is copied into a new list so the caller never holds the shared lookup once
            // the lock is released.
            list.AddRange(children[folderId ?? _root]);
            return list.AsReadOnly();
        }
    }

    /// <summary>
    ///     Where the library holds `itemId`'s contents, while the link was seen recently enough to still be valid.<br />
    ///     `null` when nothing of it is known or the link is too old.
    /// </summary>
    public string? DownloadUrlOf(string itemId)
    {
        lock (_nodes)
        {
            if (!_nodes.TryGetValue(itemId, out var node)
                || node.DownloadUrl is null
                || DateTimeOffset.UtcNow - node.Seen >= DownloadUrlLifetime)
            {
                return null;
            }

            return node.DownloadUrl;
        }
    }

    /// <summary>
    ///     Forgets everything kept of the library and roots the listing at `rootId`.
    /// </summary>
    private void Reset(string rootId)
    {
        lock (_nodes)
        {
            _nodes.Clear();
            _children = null;
        }

        // These fields are set outside the lock, which guards only the nodes and the lookup.
        _deltaLink = null;
        _mustRebuild = false;
        _root = rootId;
    }

    /// <summary>
    ///     Apply one page's drive items to the nodes and return how many items other than the root it held.
    ///     A deleted item drops its node; any other named item replaces it, with its renewed download link.
    /// </summary>
    private int ApplyNodes(DeltaGetResponse response, string rootId)
    {
        var touched = 0;
        // Every node on one page gets the same seen time.
        var seen = DateTimeOffset.UtcNow;
        lock (_nodes)
        {
            // The lookup is dropped before any node changes, so the next Children call rebuilds it
            // from the updated nodes.
            _children = null;
            foreach (var item in response.Value ?? [])
            {
                var itemId = item.Id;
                // The listing includes the folder it is rooted at. Skipping it keeps the root out
                // of its parent's children and out of the count.
                if (itemId is null || itemId == rootId)
                {
                    continue;
                }

                touched++;
                // A deletion counts as a change even when the item was never known locally.
                if (item.Deleted is not null)
                {
                    _nodes.Remove(itemId);
                    continue;
                }

                // An item without a name is left as it is.
                if (item.Name is not { } name)
                {
                    continue;
                }

                // Files prefer cTag over eTag as their stamp, and folders get none. The download
                // link sits in the additional data, either as a plain string or as a Kiota
                // UntypedString.
                _nodes[itemId] = new Node(name, item.ParentReference?.Id, item.Folder is not null,
                    item.Folder is not null ? null : item.CTag ?? item.ETag,
                    item.AdditionalData.TryGetValue("@microsoft.graph.downloadUrl", out var link)
                        ? link as string ?? (link as UntypedString)?.GetValue()
                        : null, seen);
            }
        }

        return touched;
    }

    private sealed record State(
        string Location, string FolderId, string? DeltaLink, List<SavedNode> Items);

    /// <summary>
    /// A saved node has no download link or seen time, so links never outlive a run.
    /// </summary>
    private sealed record SavedNode(string Id, string Name, string? Parent, bool IsFolder, string? Stamp);

    /// <summary>
    ///     What one place is in the library: its name, where it stands, and its content's stamp.
    /// </summary>
    private sealed record Node
    {
        /// <summary>
        /// With the default seen time, DownloadUrlOf treats any link on the node as long expired.
        /// </summary>
        public Node(string name, string? parent, bool isFolder, string? stamp, string? downloadUrl = null,
            DateTimeOffset seen = default)
        {
            Name = name;
            Parent = parent;
            IsFolder = isFolder;
            Stamp = stamp;
            DownloadUrl = downloadUrl;
            Seen = seen;
        }

        public string Name { get; init; }

        public string? Parent { get; init; }

        public bool IsFolder { get; init; }

        /// <summary>
        ///     `null` of a folder.
        /// </summary>
        public string? Stamp { get; init; }

        /// <summary>
        ///     Where the library holds this place's contents itself, as given with the listing.
        /// </summary>
        public string? DownloadUrl { get; init; }

        /// <summary>
        ///     The last time this place itself came back in a listing.<br />
        ///     How long the link of a place's download is kept counts from here.
        /// </summary>
        public DateTimeOffset Seen { get; init; }
    }
}
