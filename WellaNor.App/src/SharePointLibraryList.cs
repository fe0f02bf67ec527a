using Lornetec.HttpListener.Create.Configuration;
using Lornetec.HttpListener.Create.Services;
using log4net;
using Microsoft.Graph;
using Microsoft.Graph.Drives.Item.Items.Item;
using Microsoft.Graph.Models;
using Microsoft.Graph.Models.ODataErrors;

namespace WellaNor.App;

/// <summary>
/// The firm's template libraries among the SharePoint document libraries the signed-in account
/// can reach: a document library is one when its root holds <c>library.json</c> naming a library,
/// and the firm's home when <c>_firm-settings</c> sits beside it. Where some are the firm's home,
/// only those are offered.
/// </summary>
internal static class SharePointLibraryList
{
    private static readonly ILog Log = LogManager.GetLogger(typeof(SharePointLibraryList));

    /// <summary>
    /// The libraries, shaped as found template-library places, or null without a client (nobody
    /// signed in). Waits for Graph's answers; the client is disposed.
    /// </summary>
    public static IReadOnlyList<FoundPlace>? Libraries(GraphServiceClient? client, CancellationToken? cancellationToken)
    {
        if (client is null) return null;
        using (client)
            return Task.Run(() => ListAsync(client, cancellationToken ?? CancellationToken.None)).GetAwaiter().GetResult();
    }

    private static async Task<IReadOnlyList<FoundPlace>> ListAsync(GraphServiceClient client, CancellationToken cancellationToken)
    {
        var sites = new List<Site>();
        await GraphPages.EachAsync(
            token => client.Sites.GetAsync(request => request.QueryParameters.Search = "*", token),
            (next, token) => client.Sites.WithUrl(next).GetAsync(cancellationToken: token),
            page => page.OdataNextLink,
            page => { sites.AddRange(page.Value ?? []); return page.Value?.Count ?? 0; },
            2_000, "SharePoint sites", new GraphThrottle(), cancellationToken).ConfigureAwait(false);

        var found = new List<(Drive drive, Guid library, bool home)>();
        foreach (var site in sites.Where(site => site.Id is not null))
        {
            var drives = await client.Sites[site.Id].Drives.GetAsync(cancellationToken: cancellationToken).ConfigureAwait(false);
            foreach (var drive in (drives?.Value ?? []).Where(drive => drive.Id is not null && drive.WebUrl is not null))
            {
                var root = client.Drives[drive.Id].Items["root"];
                try
                {
                    await using var stream = await root.ItemWithPath("library.json").Content
                        .GetAsync(cancellationToken: cancellationToken).ConfigureAwait(false);
                    if (stream is null) continue;
                    using var reader = new StreamReader(stream);
                    if (LibraryIdentity.Parse(await reader.ReadToEndAsync(cancellationToken).ConfigureAwait(false)) is not { } identity)
                        continue;
                    found.Add((drive, identity.LibraryId, await HoldsAsync(root, "_firm-settings", cancellationToken).ConfigureAwait(false)));
                }
                catch (ODataError refused) when (refused.ResponseStatusCode is 403 or 404)
                {
                    // No library here, or none this account may read.
                }
            }
        }

        var home = found.Any(library => library.home);
        Log.Info($"Library list: {sites.Count} site(s), {found.Count} template librar(ies), home found: {home}");
        return found.Where(library => !home || library.home)
            .DistinctBy(library => library.library)
            .Select(library => new FoundPlace(FoundPlace.TemplateLibrary, library.drive.Name ?? library.drive.WebUrl!,
                library.drive.WebUrl!, new Dictionary<string, string> { [FoundPlace.TemplateLibrary] = library.drive.WebUrl! }, home))
            .ToList();
    }

    /// <summary>Whether the drive's root holds an item of this name.</summary>
    private static async Task<bool> HoldsAsync(DriveItemItemRequestBuilder root, string name, CancellationToken cancellationToken)
    {
        try
        {
            return await root.ItemWithPath(name).GetAsync(request => request.QueryParameters.Select = ["id"], cancellationToken)
                .ConfigureAwait(false) is not null;
        }
        catch (ODataError missing) when (missing.ResponseStatusCode == 404)
        {
            return false;
        }
    }
}
