using System.Text.Json.Nodes;
using Lornetec.HttpListener.Create.Configuration;
using Lornetec.HttpListener.Create.Services;
using log4net;
using Microsoft.Graph;
using Microsoft.Graph.Models;
using Microsoft.Graph.Models.ODataErrors;
using Microsoft.Graph.Search;
using Microsoft.Graph.Search.Query;
using Microsoft.Kiota.Abstractions;

namespace WellaNor.App;

/// <summary>
/// Looks the firm's places up among what the signed-in account can reach,
/// so Create offers what that account can actually open instead of asking
/// anyone to type it in. It answers with places of the same shape a
/// configured place has.
///
/// On Microsoft Search and not a recursive crawl: one indexed query
/// answers "every site list called Matters" for any size of tenant,
/// where walking each user's drive would be a request per drive.
/// </summary>
internal sealed class FirmPlaceFinder
{
    private static readonly ILog L = LogManager.GetLogger(typeof(FirmPlaceFinder));

    private readonly IGraphClients _graph;

    public FirmPlaceFinder(IGraphClients graph)
    {
        _graph = graph;
    }

    /// <summary>
    /// What the signed-in account can find of the firm's places.
    /// `matterList` — site lists matching "matters", on sites the account
    /// can reach; `templateLibrary` — `library.json` files on its drives,
    /// which is what a template-library store is materialised as. One
    /// search call per kind.
    /// <param name="kind">"matterList" or "templateLibrary".</param>
    /// <returns>Places with the same shape a configured place has.</returns>
    /// </summary>
    public async Task<IReadOnlyList<FoundPlace>> FindAsync(string kind, CancellationToken cancellationToken)
    {
        // A null client means no signed-in account, so nothing can be searched.
        var client = await _graph.ClientAsync(FirmPlaceFinder.Scopes).ConfigureAwait(false)
                     ?? throw new InvalidOperationException(
                         "Sign in to Microsoft 365 first: Create looks among what your account can reach.");

        // An unknown kind throws before any search request is sent. Each kind asks for at most 25
        // hits in one request, with no paging.
        var request = kind switch
        {
            "matterList" => new SearchRequest
            {
                EntityTypes = new List<EntityType?> {EntityType.List},
                Query = new SearchQuery {QueryString = "matters"},
                Size = 25,
            },
            "templateLibrary" => new SearchRequest
            {
                EntityTypes = new List<EntityType?> {EntityType.DriveItem},
                Query = new SearchQuery {QueryString = "filename:library.json"},
                Size = 25,
            },
            _ => throw new ArgumentException($"Nothing finds '{kind}'.", nameof(kind)),
        };

        var response = await client.Search.Query
            .PostAsQueryPostResponseAsync(new QueryPostRequestBody
            {
                Requests = new List<SearchRequest> {request},
            }, null, cancellationToken)
            .ConfigureAwait(false);

        // Missing values, containers or hits count as none. A null Resource is later dropped by
        // OfType.
        var hits = response?.Value?
                       .SelectMany(result => result.HitsContainers ?? new List<SearchHitsContainer>())
                       .SelectMany(container => container.Hits ?? new List<SearchHit>())
                       .Select(hit => hit.Resource)
                       .ToList()
                   ?? new List<Entity>();

        // Search results carry what Microsoft chose to return, and a
        // drive item's parent reference comes back without the ids the
        // places below are addressed by. Each hit is read back whole:
        // what Search found is the candidate list, what reading says is
        // truth.
        var (listHits, complete) = kind == "matterList"
            ? (await ExpandListHitsAsync(client, hits, cancellationToken).ConfigureAwait(false), false)
            : await ExpandLibaryHitsAsync(client, hits, cancellationToken).ConfigureAwait(false);

        // For matter lists `complete` is always false, so matter-list places never get Home set.
        var found = kind == "matterList" ? MatterLists(listHits) : TemplateLibraries(listHits);

        // Where the firm's settings were found beside the libraries, what
        // is offered is the firm's own home.
        if (complete)
        {
            found = found.Select(place => place with {Home = true}).ToList();
        }

        L.Info($"Found {found.Count} {kind} place(s) for the signed-in account");
        return found;
    }


    /// <summary>
    /// Reads each found library back with the account that found it,
    /// because a search result's parent reference can come back without
    /// the drive id the read is made with. One that cannot be read, or
    /// that names no library, is left out. Where some libraries hold the
    /// firm's settings only those are offered; whether any did is said
    /// alongside.
    /// </summary>
    private static async Task<(List<Entity> hits, bool complete)> ExpandLibaryHitsAsync(
        GraphServiceClient client, List<Entity> hits, CancellationToken cancellationToken)
    {
        var settled = new List<(DriveItem item, Guid library, bool easy)>();

        // Only exact `library.json` names are kept, ignoring case. An item without an id and drive
        // id cannot be read back, so it is skipped.
        foreach (var hit in hits.OfType<DriveItem>()
                     .Where(item => string.Equals(item.Name, "library.json", StringComparison.OrdinalIgnoreCase)
                                    && item.Id is not null && item.ParentReference?.DriveId is not null))
        {
            var drive = client.Drives[hit.ParentReference!.DriveId!];
            try
            {
                await using var stream = await drive.Items[hit.Id!].Content
                    .GetAsync(cancellationToken: cancellationToken)
                    .ConfigureAwait(false);

                if (stream is null)
                {
                    continue;
                }

                using var reader = new StreamReader(stream);
                // A file whose content yields no library identity is not offered.
                var libraryId = LibraryIdentity.Parse(await reader.ReadToEndAsync(cancellationToken)
                    .ConfigureAwait(false));
                if (libraryId is null)
                {
                    continue;
                }

                // A non-404 failure in the settings check is caught below, so that library is left
                // out entirely rather than offered without settings.
                settled.Add((hit, libraryId.LibraryId,
                    await FolderHoldsSettingsAsync(drive, hit.ParentReference!.Id, cancellationToken)
                        .ConfigureAwait(false)));
            }
            catch (ODataError ex)
            {
                // Only Graph errors are absorbed here. Any other exception ends the whole search.
                L.Info($"A found library file could not be read ({ex.ResponseStatusCode}); left out");
            }
        }

        var holdsSettings = settled.Count(library => library.easy);
        L.Info(
            $"Library search: {hits.Count} hit(s), {settled.Count} name a library, {holdsSettings} hold the firm's settings");

        // If no library sits beside the firm's settings, every library that names one is offered.
        // If any does, only those are offered. DistinctBy keeps the first hit per library id, so
        // two copies of one library give one place.
        return (settled
                .Where(library => holdsSettings == 0 || library.easy)
                .DistinctBy(library => library.library)
                .Select(library => library.item)
                .Cast<Entity>()
                .ToList(),
            holdsSettings > 0);
    }

    /// <summary>
    /// Whether the folder a library identifies itself in also holds the
    /// firm's settings.
    /// </summary>
    private static async Task<bool> FolderHoldsSettingsAsync(Microsoft.Graph.Drives.Item.DriveItemRequestBuilder drive,
        string? folderId, CancellationToken cancellationToken)
    {
        if (folderId is null)
        {
            return false;
        }

        try
        {
            // Only the id is selected because existence is all that is asked. A 404 means no
            // settings folder. Any other ODataError reaches the caller's catch.
            return await drive.Items[folderId]
                       .ItemWithPath("_firm-settings")
                       .GetAsync(request => request.QueryParameters.Select = new[] {"id"},
                           cancellationToken)
                       .ConfigureAwait(false) is not null;
        }
        catch (ODataError ex) when (ex.ResponseStatusCode == 404)
        {
            return false;
        }
    }

    /// <summary>
    /// Reads each found list back, which is what the search hit could not
    /// always say: a list's name, and a clean address for it.
    ///
    /// Whatever the resource came back as within the result is not
    /// reliable across tenants, so each hit is completed with its own
    /// read. A list whose read is refused is left out.
    /// </summary>
    private static async Task<List<Entity>> ExpandListHitsAsync(
        GraphServiceClient client, List<Entity> hits, CancellationToken cancellationToken)
    {
        var expanded = new List<Entity>();

        foreach (var hit in hits.OfType<List>()
                     .Where(list => list.Id is not null && list.ParentReference?.SiteId is not null))
        {
            try
            {
                // The list is read back on the site the hit names, under the signed-in account. A
                // refused read is caught below.
                var list = await client.Sites[hit.ParentReference!.SiteId!].Lists[hit.Id!]
                    .GetAsync(request => request.QueryParameters.Select = new[] {"displayName", "webUrl"},
                        cancellationToken)
                    .ConfigureAwait(false);

                // A list that reads back with no name is dropped, because a place is chosen by
                // that name.
                if (list?.DisplayName is {Length: > 0})
                {
                    // Only the name and address are kept, which is all MatterLists reads. The
                    // hit's own address is used when the read returns none.
                    expanded.Add(new List
                    {
                        DisplayName = list.DisplayName,
                        WebUrl = list.WebUrl ?? hit.WebUrl,
                    });
                }
            }
            catch (ODataError ex)
            {
                L.Info($"A found list could not be read ({ex.ResponseStatusCode}); left out");
            }
        }

        return expanded;
    }

    /// <summary>
    /// Site lists, reduced to the places they are chosen with. The site is
    /// the part of a list URL that comes before the list —
    /// <c>{site}/Lists/{name}</c>. Two lists on one site are two places on
    /// the same site.
    /// </summary>
    internal static List<FoundPlace> MatterLists(IEnumerable<Entity> hits)
    {
        return hits.OfType<List>()
            .Select(list => (list, site: SiteOf(list.WebUrl)))
            .Where(found => found.site is not null && !string.IsNullOrWhiteSpace(found.list.DisplayName))
            .DistinctBy(found => $"{found.site}|{found.list.DisplayName}", StringComparer.OrdinalIgnoreCase)
            .Select(found => new FoundPlace("matterList", found.list.DisplayName!, found.site!,
                new Dictionary<string, string>
                {
                    ["matterList.site"] = found.site!,
                    ["matterList.list"] = found.list.DisplayName!,
                }))
            .ToList();
    }

    /// <summary>
    /// `library.json` files on reachable drives, as the folders they live
    /// in. That folder is what the template store is materialised as.
    /// </summary>
    internal static List<FoundPlace> TemplateLibraries(IEnumerable<Entity> hits)
    {
        return hits.OfType<DriveItem>()
            .Where(item => string.Equals(item.Name, "library.json", StringComparison.OrdinalIgnoreCase)
                           && item.WebUrl is not null)
            .Select(item => item.WebUrl!.Substring(0, item.WebUrl!.LastIndexOf('/')))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Select(folder => new FoundPlace("templateLibrary",
                Uri.UnescapeDataString(folder.Substring(folder.LastIndexOf('/') + 1)), folder,
                new Dictionary<string, string> {["templateLibrary"] = folder}))
            .ToList();
    }

    /// <summary>
    /// The site of a list URL — everything before the list
    /// (<c>{site}/Lists/{name}</c>), or null when the URL is not that
    /// shape.
    /// </summary>
    internal static string? SiteOf(string? listUrl)
    {
        if (listUrl is null)
        {
            return null;
        }

        var marker = listUrl.IndexOf("/Lists/", StringComparison.OrdinalIgnoreCase);
        // The check is > 0, not >= 0, so a URL that starts with "/Lists/" has no site. For
        // example, ".../sites/Legal/Lists/Matters" gives ".../sites/Legal".
        return marker > 0 ? listUrl.Substring(0, marker) : null;
    }

    internal static readonly string[] Scopes = {"Sites.Read.All"};
}
