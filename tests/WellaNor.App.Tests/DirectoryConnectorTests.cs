/*
 * Tests DirectoryConnector's sync of people from Microsoft Graph into a directory.json file in a
 * temporary folder. GraphHandler acts both as the HTTP handler under a real GraphServiceClient and
 * as the IGraphClients the connector asks for clients, so every request is answered from a
 * per-test table keyed by path. The assertions cover the result summary and the written file:
 * existing fields survive, pages are followed, and the signed-in user and their manager are added.
 */
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using Lornetec.HttpListener.Create.Extensibility;
using Microsoft.Graph;

namespace WellaNor.App.Tests;

/// <summary>DirectoryConnector's sync from Entra ID into directory.json, against a stand-in Graph handler.</summary>
public sealed class DirectoryConnectorTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own folder, and Dispose deletes it with its contents.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("wellanor-directory-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    /// <summary>Answers Graph's requests by path (and $skiptoken) from a table; anything else is a 404.</summary>
    private sealed class GraphHandler(Dictionary<string, string> answers) : HttpMessageHandler, IGraphClients
    {
        public List<string> Asked { get; } = [];

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var uri = request.RequestUri!;
            // A request that carries a skiptoken is looked up as the path plus "?page2", so one
            // table can answer both pages of /v1.0/users. For example, the nextLink
            // …/users?$skiptoken=2 becomes "/v1.0/users?page2".
            var key = uri.AbsolutePath + (uri.Query.Contains("skiptoken") ? "?page2" : "");
            Asked.Add(key);
            var found = answers.TryGetValue(key, out var body);
            // Unknown paths get a 404 with a Graph-shaped error body. The second test uses this to
            // leave /me/manager unanswered.
            return Task.FromResult(new HttpResponseMessage(found ? HttpStatusCode.OK : HttpStatusCode.NotFound)
            {
                Content = new StringContent(found ? body! : """{"error":{"code":"Request_ResourceNotFound","message":"not found"}}""", Encoding.UTF8, "application/json"),
            });
        }

        public Task<GraphServiceClient?> ClientAsync(IReadOnlyList<string> scopes) =>
            Task.FromResult<GraphServiceClient?>(new GraphServiceClient(new HttpClient(this, disposeHandler: false)));
    }

    [Fact]
    public async Task MergesEveryPageTheSignedInUserAndTheirManagerIntoTheFileKeepingWhatItHeld()
    {
        var path = Path.Combine(_folder, "directory.json");
        File.WriteAllText(path, """{"custom":"kept","people":[{"id":"u2","name":"Old name","extension":"4411"}]}""");
        var graph = new GraphHandler(new()
        {
            ["/v1.0/me"] = """{"id":"u1","displayName":"Ann de Wit","userPrincipalName":"ann@firm.example","onPremisesSamAccountName":"awit"}""",
            ["/v1.0/me/manager"] = """{"id":"u9"}""",
            ["/v1.0/users"] = """{"value":[{"id":"u2","displayName":"Bo Lund","jobTitle":"Partner"}],"@odata.nextLink":"https://graph.microsoft.com/v1.0/users?$skiptoken=2"}""",
            ["/v1.0/users?page2"] = """{"value":[{"id":"u3","displayName":"Cy Moss"}]}""",
            ["/v1.0/users/u9"] = """{"id":"u9","displayName":"Dee Hart"}""",
        });

        var result = await new DirectoryConnector(graph, path).SyncAsync(new ConnectorContext(true), default);

        Assert.Equal((true, "4 people"), (result.Synced, result.Summary));
        var file = JsonNode.Parse(File.ReadAllText(path))!;
        Assert.Equal(("kept", "u1", "Entra"), ((string?)file["custom"], (string?)file["defaultUserId"], (string?)file["source"]));
        var people = file["people"]!.AsArray().ToDictionary(p => (string)p!["id"]!);
        // Order shows the merge: paged users in page order (u2, u3), then the signed-in user, then
        // the manager.
        Assert.Equal(["u2", "u3", "u1", "u9"], people.Keys);
        // u2's name and title come from Graph, while its extension is carried over from what the
        // file held.
        Assert.Equal(("Bo Lund", "Partner", "4411"), ((string?)people["u2"]!["name"], (string?)people["u2"]!["title"], (string?)people["u2"]!["extension"]));
        Assert.Equal("u9", (string?)people["u1"]!["managerId"]);
        // Logins are the on-premises account name, the principal name's part before the @, then
        // the full principal name.
        Assert.Equal(["awit", "ann", "ann@firm.example"], people["u1"]!["logins"]!.AsArray().Select(l => (string)l!));
    }

    [Fact]
    public async Task NoManagerOnRecordIsNoFailure()
    {
        var path = Path.Combine(_folder, "directory.json");
        var graph = new GraphHandler(new()
        {
            ["/v1.0/me"] = """{"id":"u1","displayName":"Ann de Wit"}""",
            ["/v1.0/users"] = """{"value":[]}""",
        });

        var result = await new DirectoryConnector(graph, path).SyncAsync(new ConnectorContext(true), default);

        // Only the signed-in user is written, and the count uses the singular form.
        Assert.Equal("1 person", result.Summary);
        Assert.Null(JsonNode.Parse(File.ReadAllText(path))!["people"]![0]!["managerId"]);
    }
}
