/*
 * Tests the matter-list sync from a SharePoint list into matters.json and the listing of template
 * libraries from SharePoint drives. Each test builds a Graph handler with a table of canned JSON
 * bodies keyed by request path. The handler serves as the HttpMessageHandler under a real
 * GraphServiceClient and as the ISharePointService the code under test asks for that client. The
 * sync tests share a temporary folder holding settings.json, matters.json and the sync state file,
 * and the folder is deleted on Dispose.
 */
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using Lornetec.Dms.SharePoint;
using Lornetec.HttpListener.Create.Configuration;
using Lornetec.HttpListener.Create.Extensibility;
using Lornetec.HttpListener.Create.Sources;
using Microsoft.Graph;
using Microsoft.Graph.Models;
using Microsoft.Kiota.Abstractions.Serialization;

namespace WellaNor.App.Tests;

/// <summary>The matter list read from a SharePoint list into matters.json, and the firm's template
/// libraries listed from SharePoint, against a stand-in Graph handler.</summary>
public sealed class SharePointListTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own temporary folder, so files written by one test never reach
    /// another.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("wellanor-splist-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    /// <summary>Answers Graph's requests by unescaped path (and $skiptoken or a delta token) from a table; anything else is a 404.</summary>
    private sealed class Graph(Dictionary<string, string> answers) : HttpMessageHandler, ISharePointService
    {
        public List<string> Asked { get; } = [];

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var uri = request.RequestUri!;
            // The skiptoken check must come first: "$skiptoken=2" also contains "token=", so in
            // the other order page 2 would be looked up as "?changes". For example,
            // "/v1.0/sites/s1/lists/Matters/items/delta()?$skiptoken=2" becomes
            // ".../delta()?page2". A query with neither token adds nothing to the key.
            var key = Uri.UnescapeDataString(uri.AbsolutePath) + (uri.Query.Contains("skiptoken") ? "?page2" : uri.Query.Contains("token=") ? "?changes" : "");
            // Keys are recorded in request order, so a test can check which request came last with
            // Asked[^1].
            Asked.Add(key);
            var found = answers.TryGetValue(key, out var body);
            // A path missing from the table gets a 404 with a Graph-style error body, which is how
            // tests model a site or file that does not exist.
            return Task.FromResult(new HttpResponseMessage(found ? HttpStatusCode.OK : HttpStatusCode.NotFound)
            {
                Content = new StringContent(found ? body! : """{"error":{"code":"itemNotFound","message":"not found"}}""", Encoding.UTF8, "application/json"),
            });
        }

        /// <summary>
        /// disposeHandler is false, so disposing a client leaves this handler usable. Every client
        /// built here shares this handler and therefore the same Asked list.
        /// </summary>
        public GraphServiceClient Client() => new(new HttpClient(this, disposeHandler: false));

        /// <summary>
        /// The flags are ignored; every call returns a new client over this handler.
        /// </summary>
        public Task<GraphServiceClient?> GetGraphClient(bool promptedAllowed = false, bool readOnly = false, bool interactiveReauth = false) =>
            Task.FromResult<GraphServiceClient?>(Client());

        /// <summary>
        /// Nothing in these tests uploads, so any call to UploadFile fails the test.
        /// </summary>
        public Task<SharePointResult> UploadFile(string driveId, string itemId, string localPath, string path) =>
            throw new NotSupportedException();
    }

    /// <summary>
    /// Each call builds a new MatterListSync over the same matters.json and state file. This is why
    /// the first test's second run can continue from what the first run saved.
    /// </summary>
    private MatterListSync Sync(ISharePointService sharePoint)
    {
        var settings = Path.Combine(_folder, "settings.json");
        File.WriteAllText(settings, """{"matterList":{"site":"https://firm.sharepoint.com/sites/Legal","list":"Matters"}}""");
        return new MatterListSync(sharePoint, Path.Combine(_folder, "matters.json"),
            new CreateSettingsFile(new NoCreatePolicy(), settings), statePath: Path.Combine(_folder, "matters-state.json"));
    }

    [Fact]
    public async Task EveryPageOfTheListIsWrittenToMattersJsonAsMatters()
    {
        // The site is found by host and path as s1. The first delta page links to a second page
        // through $skiptoken. The second page carries a delta link with token t1, and the
        // "?changes" entry answers that follow-up read.
        var graph = new Graph(new()
        {
            ["/v1.0/sites/firm.sharepoint.com:/sites/Legal"] = """{"id":"s1"}""",
            ["/v1.0/sites/s1/lists/Matters/items/delta()"] = """{"value":[{"id":"1","fields":{"Title":"M-1","Description":"Lease","ClientName":"Acme"}}],"@odata.nextLink":"https://graph.microsoft.com/v1.0/sites/s1/lists/Matters/items/delta()?$skiptoken=2"}""",
            ["/v1.0/sites/s1/lists/Matters/items/delta()?page2"] = """{"value":[{"id":"2","fields":{"Title":"M-2","ClientName":"Bloom"}},{"id":"3","fields":{"Description":"no number"}}],"@odata.deltaLink":"https://graph.microsoft.com/v1.0/sites/s1/lists/Matters/items/delta()?token=t1"}""",
            ["/v1.0/sites/s1/lists/Matters/items/delta()?changes"] = """{"value":[{"id":"2","fields":{"Title":"M-2","ClientName":"Bloom Ltd"}}],"@odata.deltaLink":"https://graph.microsoft.com/v1.0/sites/s1/lists/Matters/items/delta()?token=t2"}""",
        });

        var result = await Sync(graph).SyncAsync(new ConnectorContext(true), default);

        // The count is 2, not 3: item 3 has no Title, and only M-1 and M-2 appear in matters.json.
        Assert.Equal((true, 2), (result.Synced, result.Count));
        var text = File.ReadAllText(Path.Combine(_folder, "matters.json"));
        var matters = JsonNode.Parse(text)!.AsArray();
        Assert.Equal(["M-1", "M-2"], matters.Select(matter => (string?)matter!["number"]));
        // A matter's id is built from the site address, the list name and the list item id, not
        // from the matter number.
        Assert.Equal((MatterListItems.Key("https://firm.sharepoint.com/sites/Legal", "Matters", "1"), "Lease", "Acme"),
            ((string?)matters[0]!["id"], (string?)matters[0]!["description"], (string?)matters[0]!["clientName"]));

        // The whole read kept the list's delta link, so the next run reads only what changed since.
        await Sync(graph).SyncAsync(new ConnectorContext(true), default);
        // The second run asks only for the changes page, not the first delta page.
        Assert.Equal("/v1.0/sites/s1/lists/Matters/items/delta()?changes", graph.Asked[^1]);
        // The changed item 2 shows its new client name at index 1, where M-2 already was.
        Assert.Equal("Bloom Ltd", (string?)JsonNode.Parse(File.ReadAllText(Path.Combine(_folder, "matters.json")))![1]!["clientName"]);
    }

    [Fact]
    public async Task AListThatCannotBeReachedLeavesMattersJsonAsItWas()
    {
        var matters = Path.Combine(_folder, "matters.json");
        // The file is seeded so the test can show that neither failure below rewrites it.
        File.WriteAllText(matters, "[]");

        // A site address that does not resolve names the site and the fix.
        var moved = await Assert.ThrowsAsync<SyncProblemException>(() => Sync(new Graph([])).SyncAsync(new ConnectorContext(true), default));
        // The empty table turns the site lookup into a 404.
        Assert.Contains("could not find the SharePoint site https://firm.sharepoint.com/sites/Legal", moved.Message);

        // Nobody signed in: no client, so nothing is read.
        var nobody = new NoClient();
        // A null Graph client surfaces as MatterSourceUnavailableException rather than a site
        // error.
        await Assert.ThrowsAsync<MatterSourceUnavailableException>(() => Sync(nobody).SyncAsync(new ConnectorContext(true), default));

        Assert.Equal("[]", File.ReadAllText(matters));
    }

    private sealed class NoClient : ISharePointService
    {
        public Task<GraphServiceClient?> GetGraphClient(bool promptedAllowed = false, bool readOnly = false, bool interactiveReauth = false) =>
            Task.FromResult<GraphServiceClient?>(null);

        public Task<SharePointResult> UploadFile(string driveId, string itemId, string localPath, string path) =>
            throw new NotSupportedException();
    }

    [Fact]
    public void ALookupsProjectedColumnsAreAskedForAndReadBackUnderTheExpressionsNames()
    {
        var map = MatterFieldMap.Parse(new Dictionary<string, string>
        {
            ["number"] = "{Title}", ["client.number"] = "{Client:LookupId}", ["client.name"] = "{Client:Name}",
            ["reference"] = "{Owner:Email}",
        })!;

        // "{Client:LookupId}" asks for both Client and ClientLookupId. "{Client:Name}" asks for
        // Client_x003a_Name, with the colon written as _x003a_. "{Owner:Email}" asks only for
        // Owner. Client is listed once even though two expressions use it.
        Assert.Equal(["Title", "Client", "ClientLookupId", "Client_x003a_Name", "Owner"], SharePointListConnector.Columns(map));

        var fields = SharePointListConnector.Fields(new ListItem
        {
            Fields = new FieldValueSet
            {
                AdditionalData = new Dictionary<string, object>
                {
                    ["ClientLookupId"] = new UntypedString("7"),
                    ["Client_x003a_Name"] = new UntypedString("Acme"),
                    // A real column of the derived name wins.
                    ["Client:Name"] = new UntypedString("kept"),
                    ["Hours"] = new UntypedDouble(1.5),
                },
            },
        });
        // The encoded columns come back under the expressions' own names: "Client:LookupId" and
        // "Client:Name". A field outside the map, Hours, passes through as the double 1.5.
        Assert.Equal(("7", "kept", 1.5), (fields["Client:LookupId"], fields["Client:Name"], fields["Hours"]));
    }

    /// <summary>
    /// A library.json body reused as the content of several drives' library files.
    /// </summary>
    private const string Library = """{"libraryId":"6f1c2a4e-0000-4000-8000-000000000001","name":"Precedents"}""";

    [Fact]
    public void TheDocumentLibrariesWhoseRootNamesALibraryAreListedAsTemplateLibraries()
    {
        // d2 has no library.json, so its request is a 404 and it is not listed. d3's library.json
        // has no name, and its label is still "Forms", the drive's name.
        var graph = new Graph(new()
        {
            ["/v1.0/sites"] = """{"value":[{"id":"s1"},{"id":"s2"}]}""",
            ["/v1.0/sites/s1/drives"] = """{"value":[{"id":"d1","name":"Precedents","webUrl":"https://firm.sharepoint.com/sites/Legal/Precedents"},{"id":"d2","name":"Documents","webUrl":"https://firm.sharepoint.com/sites/Legal/Shared Documents"}]}""",
            ["/v1.0/sites/s2/drives"] = """{"value":[{"id":"d3","name":"Forms","webUrl":"https://firm.sharepoint.com/sites/Hr/Forms"}]}""",
            ["/v1.0/drives/d1/items/root:/library.json:/content"] = Library,
            ["/v1.0/drives/d3/items/root:/library.json:/content"] = """{"libraryId":"6f1c2a4e-0000-4000-8000-000000000002"}""",
        });

        var found = SharePointLibraryList.Libraries(graph.Client(), null)!;

        // Each entry's templateLibrary setting is the drive's webUrl. Home is false because
        // neither drive answers a _firm-settings request.
        Assert.Equal([("Precedents", "https://firm.sharepoint.com/sites/Legal/Precedents", false), ("Forms", "https://firm.sharepoint.com/sites/Hr/Forms", false)],
            found.Select(place => (place.Label, place.Settings["templateLibrary"], place.Home)));
        Assert.Equal("templateLibrary", found[0].Kind);
        // With no Graph client the list is null, not empty.
        Assert.Null(SharePointLibraryList.Libraries(null, null));
    }

    [Fact]
    public void WhereALibrarySitsBesideTheFirmsSettingsOnlyThatOneIsOfferedOnceAsHome()
    {
        // All three drives hold the same library.json, and d2 and d3 both answer a _firm-settings
        // request.
        var graph = new Graph(new()
        {
            ["/v1.0/sites"] = """{"value":[{"id":"s1"}]}""",
            ["/v1.0/sites/s1/drives"] = """{"value":[{"id":"d1","name":"Old copy","webUrl":"https://firm.sharepoint.com/sites/Legal/Old"},{"id":"d2","name":"Precedents","webUrl":"https://firm.sharepoint.com/sites/Legal/Precedents"},{"id":"d3","name":"Same","webUrl":"https://firm.sharepoint.com/sites/Legal/Same"}]}""",
            ["/v1.0/drives/d1/items/root:/library.json:/content"] = Library,
            ["/v1.0/drives/d2/items/root:/library.json:/content"] = Library,
            ["/v1.0/drives/d2/items/root:/_firm-settings:"] = """{"id":"f1"}""",
            ["/v1.0/drives/d3/items/root:/library.json:/content"] = Library,
            ["/v1.0/drives/d3/items/root:/_firm-settings:"] = """{"id":"f2"}""",
        });

        var found = SharePointLibraryList.Libraries(graph.Client(), null)!;

        // Of the three matching drives, only Precedents is returned, and it is marked as home.
        Assert.Equal(("Precedents", true), (Assert.Single(found).Label, found[0].Home));
    }
}
