/*
 * Builds a small template library on disk, starts the listener over it with a licence client
 * pointed at a refusing stub server, and checks its unlicensed routes over real HTTP. JobsLibrary
 * writes a library identity file and versioned template folders, each holding the form JSON and a
 * Word file whose content controls carry the given tags. Its Setup then builds the ListenerSetup
 * and waits for the catalogue to finish reading. StartedListener is a class fixture shared by
 * every test in JobsTests: it binds the listener to a free loopback port, reads the token the
 * listener writes, and later tears everything down in reverse order of creation.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Lornetec.Examples.Listener;
using Lornetec.HttpListener.Create.Configuration;
using Lornetec.HttpListener.Create.Launch;
using Lornetec.HttpListener.Create.Licensing;
using Lornetec.HttpListener.Create.Models;
using Lornetec.Licensing.Activation.Server;
using Lornetec.Stubs.LicenceServer;

namespace Lornetec.HttpListener.Create.Tests;

/// <summary>A tiny template library in a data folder: nda (versions 1 and 2, with a Word file) and future (a newer schema).</summary>
internal static class JobsLibrary
{
    /// <summary>
    /// A fixed id, so every run writes the same identity file.
    /// </summary>
    public static readonly Guid LibraryId = Guid.Parse("6f1d2c3b-4a59-4e68-8d7c-0b1a2c3d4e5f");

    /// <summary>
    /// The templates folder sits at data root, then the libraries folder, then the primary folder.
    /// Write puts the identity file and every template under it.
    /// </summary>
    public static string Templates(string dataRoot) =>
        Path.Combine(dataRoot, CreateDataFolder.LibrariesFolder, CreateDataFolder.PrimaryFolder, "templates");

    public static void Write(string dataRoot)
    {
        string templates = Templates(dataRoot);
        Directory.CreateDirectory(templates);
        // The identity file goes beside the template folders and is written before any template.
        File.WriteAllText(Path.Combine(templates, LibraryIdentity.File), new LibraryIdentity { LibraryId = LibraryId }.ToJson());
        // Version 1's Word file has one content control, tagged for the party slot, matching the
        // form.
        Add(templates, Nda(1), "dc:nda:party");
        // The Word file repeats party, misses date, has a slot the form lacks and one of another template.
        Add(templates, Nda(2), "dc:nda:party", "dc:nda:party", "dc:nda:signed", "dc:other:x");
        // Schema is one past TemplateFormat.Known, and a higher minimum desktop version is asked
        // for. With no tags, Add still writes a Word file, with an empty body.
        Add(templates, new Template { Id = "future", Version = 1, Name = "Future", Schema = TemplateFormat.Known + 1, MinDesktopVersion = "9.0.0" });
    }

    /// <summary>
    /// Both versions share the fields party, date and notes, but only party and date have slots, so
    /// notes is a field with no slot.
    /// </summary>
    private static Template Nda(int version) => new()
    {
        Id = "nda",
        Version = version,
        Name = "NDA",
        Tags = ["contracts"],
        Fields = [new() { Id = "party", Label = "Party" }, new() { Id = "date", Label = "Date" }, new() { Id = "notes", Label = "Notes" }],
        Slots = new Dictionary<string, TemplateSlotDefinition> { ["party"] = new() { Field = "party" }, ["date"] = new() { Field = "date" } },
    };

    /// <summary>
    /// Writes templates/{id}/versions/{version}/ with the form serialised through
    /// CreateJson.Options and a Word document with one paragraph per tag. Each paragraph holds a
    /// content control whose tag and text are both that tag string. Duplicate tags give duplicate
    /// controls.
    /// </summary>
    public static void Add(string templates, Template template, params string[] tags)
    {
        string folder = Path.Combine(templates, template.Id, "versions", template.Version.ToString());
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, Template.FormFile), JsonSerializer.Serialize(template, CreateJson.Options));
        // Disposing the package at the end of the method saves the document to disk.
        using var word = WordprocessingDocument.Create(Path.Combine(folder, Template.WordTemplateFile), DocumentFormat.OpenXml.WordprocessingDocumentType.Document);
        word.AddMainDocumentPart().Document = new Document(new Body(tags.Select(tag =>
            new Paragraph(new SdtRun(new SdtProperties(new Tag { Val = tag }), new SdtContentRun(new Run(new Text(tag))))))));
    }

    /// <summary>The setup Program.Main makes over <paramref name="dataRoot"/>, its library read.</summary>
    public static ListenerSetup Setup(string dataRoot, ICreateLicence licence)
    {
        // The library must be on disk before Build, which reads it.
        Write(dataRoot);
        ListenerSetup setup = ListenerSetup.Build(dataRoot, licence);
        // Waits up to ten seconds for the catalogue's read to finish and fails the setup
        // otherwise. Without this, the tests could see a half-read catalogue.
        Assert.True(SpinWait.SpinUntil(() => !setup.Libraries.Catalogue.Reading, TimeSpan.FromSeconds(10)));
        return setup;
    }
}

/// <summary>A CreateListener started as examples/Listener starts it, on a free loopback port, its licence asking the refusing licence server.</summary>
public sealed class StartedListener : IAsyncLifetime
{
    /// <summary>
    /// A fresh temp directory for each fixture instance, used as the data root and deleted in
    /// DisposeAsync.
    /// </summary>
    public string Root { get; } = Directory.CreateTempSubdirectory("jobs").FullName;
    public HttpClient Client { get; private set; } = null!;
    public string Token { get; private set; } = null!;
    private RefusingLicenceServer _server = null!;
    private CreateLicenceService _licence = null!;
    private ListenerSetup _setup = null!;
    private CreateListener _listener = null!;

    public async Task InitializeAsync()
    {
        // The stub server starts first because the licence service is built from its address.
        _server = await RefusingLicenceServer.StartAsync();
        _licence = new CreateLicenceService(new CreateLicenceDependencies { Http = new LicenseServerHttpClientProvider(_server.Address.ToString()) });
        _setup = JobsLibrary.Setup(Root, _licence);
        // Port 0 makes the OS choose a free port. It is read and the probe stopped, so the port is
        // free for the listener to bind.
        TcpListener probe = new(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _listener = _setup.Listener(port);
        // The fixture fails unless the listener reports that it started.
        Assert.True(_listener.Run().Success);
        // The listener writes its token to TokenPath when it runs. PostAsync sends the token back
        // in a header.
        Token = File.ReadAllText(_listener.TokenPath);
        Client = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}/") };
    }

    /// <summary>
    /// Disposal runs in reverse order of creation. The data folder is deleted last, after the
    /// listener and setup that use it are gone.
    /// </summary>
    public async Task DisposeAsync()
    {
        Client.Dispose();
        _listener.Dispose();
        _setup.Dispose();
        _licence.Dispose();
        await _server.DisposeAsync();
        Directory.Delete(Root, recursive: true);
    }
}

/// <summary>The jobs open without a licence, asked of a started listener.</summary>
public sealed class JobsTests(StartedListener listener) : IClassFixture<StartedListener>
{
    private readonly HttpClient _client = listener.Client;

    /// <summary>
    /// Only POSTs carry the token header. The GETs in these tests go without it.
    /// </summary>
    private async Task<HttpResponseMessage> PostAsync(string path, object body)
    {
        HttpRequestMessage request = new(HttpMethod.Post, path) { Content = JsonContent.Create(body) };
        request.Headers.Add(ListenerToken.Header, listener.Token);
        return await _client.SendAsync(request);
    }

    [Fact]
    public async Task PingAndHealthSayTheServiceIsUpWithItsTemplatesAndNoLicence()
    {
        Assert.Equal("""{"engine":"desktop","product":"create"}""", await _client.GetStringAsync("/ping"));

        // The listener writes this marker file under the data root.
        string paneSeen = Path.Combine(listener.Root, "pane-seen");
        using JsonDocument health = JsonDocument.Parse(await _client.GetStringAsync("/health/v1/status"));
        Assert.Equal("healthy", health.RootElement.GetProperty("status").GetString());
        // Two templates are counted from the library JobsLibrary wrote.
        Assert.Equal(2, health.RootElement.GetProperty("templateCount").GetInt32());
        Assert.False(health.RootElement.GetProperty("licensed").GetBoolean());
        // The updateReady property is left out entirely rather than sent as false.
        Assert.False(health.RootElement.TryGetProperty("updateReady", out _));
        Assert.False(File.Exists(paneSeen));

        // Asked from the pane's origin, the status notes that the pane has been seen.
        HttpRequestMessage fromPane = new(HttpMethod.Get, "/health/v1/status");
        // The Origin header marks the request as coming from the pane. The plain request before
        // it, with no Origin, left no marker file.
        fromPane.Headers.Add("Origin", "https://compare.example");
        Assert.Equal(HttpStatusCode.OK, (await _client.SendAsync(fromPane)).StatusCode);
        Assert.True(File.Exists(paneSeen));
    }

    [Fact]
    public async Task LicenceStaysUnlicensedWhenAKeyIsMissingOrTheServerRefusesIt()
    {
        Assert.Contains("\"licensed\":false", await _client.GetStringAsync("/create/v1/license/status"));

        // A key of only whitespace counts as missing: 400 with productKeyMissing.
        HttpResponseMessage missing = await PostAsync("/create/v1/license/activate", new { productKey = " " });
        Assert.Equal(HttpStatusCode.BadRequest, missing.StatusCode);
        Assert.Contains("\"productKeyMissing\"", await missing.Content.ReadAsStringAsync());

        // A well-formed key reaches the stub, which refuses it: 422 with notFound.
        HttpResponseMessage refused = await PostAsync("/create/v1/license/activate", new { productKey = "ABCD-EFGH-IJKL-MNOP" });
        Assert.Equal(HttpStatusCode.UnprocessableEntity, refused.StatusCode);
        Assert.Contains("\"notFound\"", await refused.Content.ReadAsStringAsync());

        Assert.Contains("\"licensed\":false", await _client.GetStringAsync("/create/v1/license/status"));
    }

    [Fact]
    public async Task ImanageNewLoadsTheFirmsServerPickedByTheReferrerOrSaysThereIsNone()
    {
        // Before firm.json exists, the page reports that there is no connection.
        Assert.Contains("problem=noConnection", await _client.GetStringAsync("/imanage/new"));

        // Two iManage connections on loopback; the page is only pointed at them, nothing calls them.
        FirmSettingsDocument firm = new()
        {
            Connections =
            [
                new() { Id = "london", System = "imanage", Server = "https://127.0.0.1:4431", Library = "LONDON" },
                new() { Id = "paris", System = "imanage", Server = "https://localhost:4432/", Library = "PARIS" },
            ],
        };
        // Written while the listener runs, and the next request already sees the file.
        File.WriteAllText(Path.Combine(listener.Root, "firm.json"), FirmSettings.ToJson(firm));

        HttpRequestMessage embedded = new(HttpMethod.Get, "/imanage/new");
        // The referrer's host is upper case and the configured server has a trailing slash, yet
        // the second connection is matched. The script src has no doubled slash.
        embedded.Headers.Referrer = new Uri("https://LOCALHOST:4432/work/web/");
        HttpResponseMessage page = await _client.SendAsync(embedded);
        Assert.Equal("text/html", page.Content.Headers.ContentType?.MediaType);
        Assert.Contains("src=\"https://localhost:4432/js/imanageApi.js\"", await page.Content.ReadAsStringAsync());

        // With no referrer, the first connection's server is used, and the page carries the app's
        // new-document link with source=imanage.
        string deepLink = await _client.GetStringAsync("/imanage/new");
        Assert.Contains("src=\"https://127.0.0.1:4431/js/imanageApi.js\"", deepLink);
        Assert.Contains("wellanor://new?source=imanage", deepLink);
    }
}
