using Lornetec.Dms.SharePoint.Resolution;
using Lornetec.HttpListener.Create.Extensibility;
using Microsoft.Graph;
using Microsoft.Graph.Drives.Item.Items.Item.Children;
using Microsoft.Graph.Models;
using Microsoft.Graph.Models.ODataErrors;
using Microsoft.Graph.Shares.Item.DriveItem;

namespace WellaNor.App;


/// <summary>
/// A template-library folder, keyed by the Graph drive and item it lives at.
/// </summary>
internal sealed class GraphLibraryFolder
{
    private readonly GraphServiceClient graph;

    private GraphLibraryFolder(GraphServiceClient graph, string driveId, string itemId)
    {
        this.graph = graph;
        this.DriveId = driveId;
        this.ItemId = itemId;
    }

    /// <summary>The Graph drive the folder lives on.</summary>
    public string DriveId { get; }

    /// <summary>The Graph drive item id of the folder itself.</summary>
    public string ItemId { get; }

    /// <summary>
    /// Resolves a sharing URL to the folder it names - one sharing-token lookup,
    /// not one request per path segment.
    /// </summary>
    public static async Task<GraphLibraryFolder> OpenAsync(GraphServiceClient graph, string folderUrl, CancellationToken cancellationToken)
    {
        try
        {
            // Only the id and parentReference are requested, since the drive id comes from the
            // parent reference and nothing else is read.
            var item = await graph.Shares[GraphShareResolver.ToSharingToken(folderUrl)].DriveItem
                .GetAsync(request => request.QueryParameters.Select = ["id", "parentReference"],
                    cancellationToken).ConfigureAwait(false);
            var driveId = item?.ParentReference?.DriveId;
            var itemId = item?.Id;
            // A missing drive or item id is reported as the same sync problem as a 403 or 404,
            // with no inner exception.
            if (driveId is null || itemId is null)
            {
                throw CouldNotOpen(folderUrl, null);
            }

            return new GraphLibraryFolder(graph, driveId, itemId);
        }
        catch (ODataError error) when (error.ResponseStatusCode is 403 or 404)
        {
            // Gone, moved, or not ours any more: the same sync problem as a URL that does not resolve.
            throw CouldNotOpen(folderUrl, error);
        }
    }

    private static SyncProblemException CouldNotOpen(string folderUrl, Exception? inner) =>
        new($"Create could not open the template library at {folderUrl}. It may have moved, or you may not have access to it; if it has moved, choose its new place on the Libraries page.",
            inner);

    /// <summary>Every child of the folder (or of a specific <paramref name="itemId"/> under it), across every page.</summary>
    public async Task<IReadOnlyList<DriveItem>> ChildrenAsync(string? itemId, GraphThrottle throttle, CancellationToken cancellationToken)
    {
        var collected = new List<DriveItem>();
        // A null itemId lists the folder's own children.
        var first = this.graph.Drives[this.DriveId].Items[itemId ?? this.ItemId].Children;
        await GraphPages.EachAsync(
            token => first.GetAsync(request => request.QueryParameters.Select = ChildPageFields, token),
            (next, token) => first.WithUrl(next).GetAsync(cancellationToken: token),
            page => page.OdataNextLink,
            page =>
            {
                // A page with no Value counts as zero items rather than failing.
                var added = page.Value ?? [];
                collected.AddRange(added);
                // The returned count is what GraphPages measures against the 100000-item cap.
                return added.Count;
            },
            maxItems: 100000,
            what: "a library folder's items",
            throttle: throttle,
            cancellationToken: cancellationToken).ConfigureAwait(false);
        return collected;
    }

    /// <summary>
    /// The content of the item with the given Graph drive item id, returned as a stream.
    /// </summary>
    public async Task<Stream> OpenAsync(string itemId, string name, CancellationToken cancellationToken) =>
        await this.graph.Drives[this.DriveId].Items[itemId].Content.GetAsync(cancellationToken: cancellationToken).ConfigureAwait(false)
        ?? throw new InvalidOperationException($"SharePoint returned no content for {name}");

    /// <summary>
    /// Items from ChildrenAsync carry only these fields, so other properties on them will be unset.
    /// </summary>
    private static readonly string[] ChildPageFields = ["id", "name", "cTag", "eTag", "file", "folder"];
}
