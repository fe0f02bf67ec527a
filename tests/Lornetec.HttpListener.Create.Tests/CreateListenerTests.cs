using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using Lornetec.HttpListener.Create.Configuration;
using Lornetec.HttpListener.Create.Licensing;
using Lornetec.HttpListener.Create.Sources;
using Lornetec.Licensing.Activation.Server;
using Lornetec.Stubs.LicenceServer;

namespace Lornetec.HttpListener.Create.Tests;

/// <summary>A CreateListener on a free loopback port, with the program's licence asking the refusing licence server.</summary>
public sealed class CreateListenerTests : IAsyncLifetime
{
    private readonly string _root = Directory.CreateTempSubdirectory("listener").FullName;
    private RefusingLicenceServer _server = null!;
    private CreateListener _listener = null!;
    private HttpClient _client = null!;
    private string _token = null!;

    public async Task InitializeAsync()
    {
        _server = await RefusingLicenceServer.StartAsync();
        TcpListener probe = new(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();

        CreateSources sources = CreateSources.FromFolder(_root) with
        {
            Licence = new CreateLicenceService(new CreateLicenceDependencies
            {
                Http = new LicenseServerHttpClientProvider(_server.Address.ToString()),
            }),
        };
        Directory.CreateDirectory(Path.Combine(_root, "templates"));
        _listener = new CreateListener(port, new TemplateLibraryFolder(Path.Combine(_root, "templates"), Path.Combine(_root, "checked"), null), sources);
        Assert.True(_listener.Run().Success);
        _token = File.ReadAllText(_listener.TokenPath);
        _client = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}/") };
    }

    public async Task DisposeAsync()
    {
        _client.Dispose();
        _listener.Dispose();
        await _server.DisposeAsync();
        Directory.Delete(_root, recursive: true);
    }

    private static HttpRequestMessage Activation() =>
        new(HttpMethod.Post, "/create/v1/license/activate") { Content = JsonContent.Create(new { productKey = "ABCD-EFGH-IJKL-MNOP" }) };

    [Fact]
    public async Task TokenGateRefusesAPostWithoutTheTokenAndPassesItWithIt()
    {
        HttpResponseMessage without = await _client.SendAsync(Activation());
        Assert.Equal(HttpStatusCode.Unauthorized, without.StatusCode);
        Assert.Contains("\"tokenRequired\"", await without.Content.ReadAsStringAsync());

        HttpRequestMessage bearer = Activation();
        bearer.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token);
        HttpResponseMessage refused = await _client.SendAsync(bearer);
        Assert.Equal(HttpStatusCode.UnprocessableEntity, refused.StatusCode);
        Assert.Contains("\"notFound\"", await refused.Content.ReadAsStringAsync());

        HttpRequestMessage header = Activation();
        header.Headers.Add(ListenerToken.Header, _token);
        Assert.Equal(HttpStatusCode.UnprocessableEntity, (await _client.SendAsync(header)).StatusCode);
    }

    [Fact]
    public async Task CorsAnswersAListedOriginsPreflightAndNotAnotherOrigins()
    {
        async Task<HttpResponseMessage> Preflight(string origin)
        {
            HttpRequestMessage preflight = new(HttpMethod.Options, "/create/v1/license/activate");
            preflight.Headers.Add("Origin", origin);
            preflight.Headers.Add("Access-Control-Request-Method", "POST");
            return await _client.SendAsync(preflight);
        }

        HttpResponseMessage allowed = await Preflight("https://compare.example");
        Assert.Equal("https://compare.example", allowed.Headers.GetValues("Access-Control-Allow-Origin").Single());

        HttpResponseMessage refused = await Preflight("https://elsewhere.example");
        Assert.False(refused.Headers.Contains("Access-Control-Allow-Origin"));
    }

    [Fact]
    public async Task LicenceGateRefusesACreateRouteButLetsTheLicenceStatusThrough()
    {
        HttpResponseMessage gated = await _client.GetAsync("/create/v1/templates");
        Assert.Equal(HttpStatusCode.Forbidden, gated.StatusCode);
        Assert.Contains("\"notLicensed\"", await gated.Content.ReadAsStringAsync());

        HttpResponseMessage status = await _client.GetAsync("/create/v1/license/status");
        Assert.Equal(HttpStatusCode.OK, status.StatusCode);
        Assert.Contains("\"licensed\":false", await status.Content.ReadAsStringAsync());

        Assert.Equal(HttpStatusCode.OK, (await _client.GetAsync("/ping")).StatusCode);
    }
}
