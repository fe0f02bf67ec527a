/*
 * Tests the listener's gated jobs by building their controllers directly over the sources and
 * catalogue that JobsLibrary.Setup creates in a temporary folder. The helpers Ok and Refusal
 * unwrap controller results into values or a status and error code pair. App records every app
 * action it is asked for, so tests can check which ones ran and in what order. ControllersAsync
 * hosts the listener's MVC registrations on a loopback port for the tests that go through HTTP.
 * This file and the pane file are two parts of one class, so they share _setup, the helpers and
 * the per-test folder.
 */
using System.Text.Json;
using Lornetec.Examples.Listener;
using Lornetec.HttpListener.Create.Configuration;
using Lornetec.HttpListener.Create.Controllers;
using Lornetec.HttpListener.Create.Licensing;
using Lornetec.HttpListener.Create.Models;
using Lornetec.HttpListener.Create.Services;
using Lornetec.HttpListener.Create.Sources;
using Lornetec.HttpListener.Create.Telemetry;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.OpenApi;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Lornetec.HttpListener.Create.Tests;

/// <summary>
/// The jobs behind the licence gate, asked of their controllers built from what the listener hands them
/// (the catalogue, sources.Host, sources.Systems, the favourites, the registries), as examples/Listener builds them.
/// The licence is the program's own and is never asked: no test passes the gate.
/// </summary>
public sealed partial class GatedJobsTests : IDisposable
{
    /// <summary>
    /// Each test builds its own library, licence service and sources here, so changes such as an
    /// overwritten Word file or a saved favourite stay within that test.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("gated").FullName;
    private readonly CreateLicenceService _licence = new();
    private readonly ListenerSetup _setup;

    public GatedJobsTests() => _setup = JobsLibrary.Setup(_root, _licence);

    public void Dispose()
    {
        // The setup and licence are disposed before the folder they work in is deleted.
        _setup.Dispose();
        _licence.Dispose();
        Directory.Delete(_root, recursive: true);
    }

    private TemplateCatalogue Catalogue => _setup.Libraries.Catalogue;
    private CreateSources Sources => _setup.Sources;
    private TemplatesController Templates(CreateSources? sources = null) => new(Catalogue, (sources ?? Sources).Host);

    /// <summary>
    /// For ActionResult&lt;T&gt; the OK value is cast, while the IActionResult overload asserts its
    /// type; either fails the test if the result is not a 200 OK.
    /// </summary>
    private static T Ok<T>(ActionResult<T> result) => (T)Assert.IsType<OkObjectResult>(result.Result).Value!;
    private static T Ok<T>(IActionResult result) => Assert.IsType<T>(Assert.IsType<OkObjectResult>(result).Value);
    /// <summary>
    /// Fails the test unless the result is an ObjectResult carrying a CreateError, then pairs its
    /// status with the error code, for example (409, "libraryNotHere").
    /// </summary>
    private static (int?, string) Refusal(IActionResult? result) =>
        Assert.IsAssignableFrom<ObjectResult>(result) is var refused ? (refused.StatusCode, Assert.IsType<CreateError>(refused.Value).Code) : default;

    /// <summary>What the app hands the listener as IAppActions, recording what it is asked.</summary>
    private sealed class App : IAppActions
    {
        /// <summary>
        /// Null until SignInAsync runs, so before sign-in WhoIsSignedInAsync and SignedInAs both
        /// report nobody.
        /// </summary>
        private string? _signedIn;
        public List<string> Asked { get; } = [];
        public bool SigningIn { get; set; }
        public string? SignedInAs => _signedIn;
        public string Channel => "dev";
        public string LogFolder => "";
        public bool StartWithWindows { get; set; }
        public Task<string?> WhoIsSignedInAsync(CancellationToken cancellationToken) => Task.FromResult(_signedIn);
        /// <summary>
        /// The sign-in is recorded as "signIn" and a fixed account becomes signed in; the report
        /// returned is null.
        /// </summary>
        public Task<SyncReport> SignInAsync(CancellationToken cancellationToken)
        {
            Asked.Add("signIn");
            _signedIn = "ann@firm.example";
            return Task.FromResult<SyncReport>(null!);
        }
        /// <summary>
        /// The actions no test expects throw, so reaching one fails the test.
        /// </summary>
        public Task<SyncReport> SyncAsync(CancellationToken cancellationToken) => throw new NotSupportedException();
        public void OpenFolder(string which) => Asked.Add("folder " + which);
        public void OpenTemplateLibrary() => Asked.Add("library");
        public Task<string> ExportLogsAsync(CancellationToken cancellationToken) => throw new NotSupportedException();
        public void RestartToUpdate() => Asked.Add("restart");
        /// <summary>
        /// A null page records "settings " with a trailing space, which the settings test expects.
        /// </summary>
        public void OpenSettings(string? page = null) => Asked.Add("settings " + page);
    }

    /// <summary>The listener's own MVC and reference registrations over this setup's host, without the gates in front of them.</summary>
    private async Task<WebApplication> ControllersAsync()
    {
        WebApplicationBuilder builder = WebApplication.CreateBuilder();
        builder.Logging.ClearProviders();
        // Port 0 lets the OS choose a free port, read back through app.Urls by each caller.
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        // The application part adds the controllers from the listener's assembly to this test
        // host, with the listener's JSON settings.
        builder.Services.AddControllers().AddApplicationPart(typeof(CreateListener).Assembly)
            .AddJsonOptions(options => CreateJson.Configure(options.JsonSerializerOptions));
        builder.Services.AddListenerOpenApi("Lornetec Create listener", CreateJson.Configure);
        builder.Services.Configure<OpenApiOptions>(CreateListener.OpenApiDocument, CreateErrorCodeSchema.AddTo);
        // Only Host is registered, so only controllers that need the host alone and no other
        // service can be resolved here.
        builder.Services.AddSingleton(Sources.Host);
        WebApplication app = builder.Build();
        app.MapControllers();
        // Puts the OpenAPI document at /create/v1/openapi.json, which the OpenAPI test reads.
        app.MapListenerOpenApi("/create/v1");
        await app.StartAsync();
        return app;
    }

    [Fact]
    public async Task OpenApiDescribesTheRoutesWithTheErrorCodesAndNullsAsWritten()
    {
        await using WebApplication app = await ControllersAsync();
        using HttpClient client = new() { BaseAddress = new Uri(app.Urls.First()) };
        using JsonDocument document = JsonDocument.Parse(await client.GetStringAsync("/create/v1/openapi.json"));
        JsonElement paths = document.RootElement.GetProperty("paths");
        Assert.True(paths.TryGetProperty("/create/v1/favourites", out _));
        Assert.True(paths.TryGetProperty("/create/v1/templates/{id}/versions/{version}", out _));
        // A route outside /create/v1 is not described.
        Assert.False(paths.TryGetProperty("/imanage/new", out _));

        JsonElement schemas = document.RootElement.GetProperty("components").GetProperty("schemas");
        Assert.Contains("libraryNotHere", schemas.GetProperty("CreateErrorCode").GetProperty("enum").EnumerateArray().Select(code => code.GetString()));
        // A null the service leaves out is optional and not null; a value always written is required.
        JsonElement health = schemas.GetProperty("HealthStatus");
        // templateCount is always written, so it is required; updateReady may be left out, so it
        // is optional but typed as a plain string.
        string?[] required = [.. health.GetProperty("required").EnumerateArray().Select(name => name.GetString())];
        Assert.Contains("templateCount", required);
        Assert.DoesNotContain("updateReady", required);
        Assert.Equal("string", health.GetProperty("properties").GetProperty("updateReady").GetProperty("type").GetString());
    }

    [Fact]
    public void TemplatesListsTheLibrarysTemplatesAndFiltersByTag()
    {
        TemplateList list = Ok(Templates().List());
        // The library holds "future" and "nda"; sorting makes the check independent of list order.
        Assert.Equal(["future", "nda"], list.Templates.Select(template => template.Id).Order());
        TemplateSummary nda = list.Templates.Single(template => template.Id == "nda");
        // nda is at version 2 with three fields and needs no newer Create, while future does.
        Assert.Equal((2, 3, null), (nda.Version, nda.FieldCount, nda.NeedsNewerCreate));
        Assert.NotNull(list.Templates.Single(template => template.Id == "future").NeedsNewerCreate);
        Assert.Null(list.Libraries);
        // A library in a folder on this computer needs no role: the owner's tools are open.
        Assert.True(list.CanAddTemplates);

        // Filtering by the "contracts" tag leaves only nda.
        Assert.Equal("nda", Assert.Single(Ok(Templates().List("contracts")).Templates).Id);
    }

    [Fact]
    public void ATemplateIsServedAtItsCurrentOrPinnedVersionFromItsLibrary()
    {
        Assert.Equal(2, Ok<Template>(Templates().Get("nda")).Version);
        Assert.Equal(1, Ok<Template>(Templates().GetVersion("nda", 1)).Version);
        // Naming the library by its id still serves the current version.
        Template named = Ok<Template>(Templates().Get("nda", JobsLibrary.LibraryId.ToString()));
        Assert.Equal(("nda", 2), (named.Id, named.Version));
    }

    [Fact]
    public void SlotsSetTheWordFileAgainstTheFieldSet()
    {
        TemplateSlotsResult slots = Ok(Templates().GetSlots("nda"));
        // The four slots compared with the form give one entry in each reconciliation list.
        Assert.Equal(4, slots.Slots.Count);
        SlotReconciliation found = slots.Reconciliation;
        Assert.Equal(["date"], found.SlotsNotInWordTemplate);
        Assert.Equal(["signed"], found.SlotsNotInForm);
        Assert.Equal(["party"], found.DuplicateSlots);
        Assert.Equal(["dc:other:x"], found.ForeignSlots);
        Assert.Equal(["notes"], found.FieldsWithoutSlots);
    }

    [Fact]
    public void TemplateRoutesRefuseWhatIsNotHereOrNotReadable()
    {
        // An unknown library id is a 409 conflict, as is a template needing a newer Create, while
        // a missing version is a 404.
        Assert.Equal((409, "libraryNotHere"), Refusal(Templates().Get("nda", Guid.NewGuid().ToString())));
        Assert.Equal((409, "templateNeedsNewerCreate"), Refusal(Templates().Get("future")));
        Assert.Equal((404, "templateVersionNotFound"), Refusal(Templates().GetVersion("nda", 7)));
        // Overwriting the Word file in this test's own library makes the slots read fail with 422.
        File.WriteAllText(Catalogue.Find("nda")!.WordTemplatePath, "not a Word file");
        Assert.Equal((422, "wordTemplateUnreadable"), Refusal(Templates().GetSlots("nda").Result));
    }

    [Fact]
    public void FavouritesAreKeptOnThisComputer()
    {
        Assert.Empty(Ok(new FavouritesController(Sources.Favourites).List()).TemplateIds);
        Assert.Equal(["nda"], Ok(new FavouritesController(Sources.Favourites).Replace(new() { TemplateIds = ["nda"] })).TemplateIds);
        // Read back from the file by the next start.
        Assert.Equal(["nda"], Ok(new FavouritesController(new FavouriteStore(Sources.Favourites.FilePath)).List()).TemplateIds);
    }

    [Fact]
    public void RefreshReadsATemplatePutInTheLibrary()
    {
        // Written straight into the library folder, so List does not show it until Refresh rereads
        // the folder.
        JobsLibrary.Add(JobsLibrary.Templates(_root), new Template { Id = "lease", Version = 1, Name = "Lease" });
        Assert.DoesNotContain(Ok(Templates().List()).Templates, template => template.Id == "lease");

        TemplatesRefreshed refreshed = Ok(Templates().Refresh());
        // Three templates after the refresh: future, nda and lease.
        Assert.Equal((3, JobsLibrary.Templates(_root)), (refreshed.TemplateCount, refreshed.TemplateRoot));
        Assert.Contains(Ok(Templates().List()).Templates, template => template.Id == "lease");
    }

    [Fact]
    public async Task AccountSignsInThroughTheAppAndAnswersWhoIsSignedIn()
    {
        App app = new();
        // The with-copy swaps in the recording app, and the controller takes its host from that
        // copy.
        AccountController account = new(Sources.Systems, (Sources with { App = app }).Host);
        AccountState before = Ok(await account.Get(CancellationToken.None));
        // Before sign-in: nobody signed in, sign-in possible, none in progress.
        Assert.Equal((null, true, false), (before.SignedInAs, before.CanSignIn, before.SigningIn));

        AccountState after = Ok(await account.SignIn(CancellationToken.None));
        Assert.Equal(["signIn"], app.Asked);
        Assert.Equal("ann@firm.example", after.SignedInAs);
    }

    [Fact]
    public void IntegrationsListWhatThePluginsOfferBeforeWhatIsComingSoon()
    {
        IReadOnlyList<IntegrationEntry> integrations = Ok(new IntegrationsController(_setup.Registries).List()).Integrations;
        Assert.Equal("available", integrations.Single(entry => (entry.Kind, entry.Id) == ("filing", "demo")).Status);
        Assert.Equal("available", integrations.Single(entry => (entry.Kind, entry.Id) == ("filing", "folder")).Status);
        Assert.Contains(integrations, entry => entry.Status == "comingSoon");
        // Within a kind, the available ones come before the ones coming soon.
        IntegrationEntry[] filing = [.. integrations.Where(entry => entry.Kind == "filing")];
        // OrderBy is stable, so the list equals its own reordering only if every available entry
        // already precedes every coming-soon one.
        Assert.Equal(filing.OrderBy(entry => entry.Status == "available" ? 0 : 1), filing);
    }

    [Fact]
    public void SettingsAndTemplateLibraryWindowsOpenThroughTheApp()
    {
        App app = new();
        TemplatesController templates = Templates(Sources with { App = app });
        Assert.IsType<NoContentResult>(templates.OpenSettings());
        Assert.IsType<NoContentResult>(templates.SetUp());
        Assert.IsType<NoContentResult>(templates.OpenLibrary());
        // Each call records one action, in call order: settings with no page, settings on "start",
        // then the library.
        Assert.Equal(["settings ", "settings start", "library"], app.Asked);
    }

    [Fact]
    public async Task WithoutTheAppOrWhileASignInShowsTheAppsJobsAnswer409()
    {
        TemplatesController templates = Templates();
        // Without an app none of these actions can run, so each answers 409.
        Assert.Equal((409, "settingsUnavailable"), Refusal(templates.OpenSettings()));
        Assert.Equal((409, "settingsUnavailable"), Refusal(templates.SetUp()));
        Assert.Equal((409, "settingsUnavailable"), Refusal(templates.OpenLibrary()));
        Assert.Equal((409, "signInUnavailable"), Refusal((await new AccountController(Sources.Systems, Sources.Host).SignIn(CancellationToken.None)).Result));

        App busy = new() { SigningIn = true };
        // A sign-in already showing is refused before the app is asked, so busy records nothing.
        Assert.Equal((409, "signInShowing"), Refusal((await new AccountController(Sources.Systems, (Sources with { App = busy }).Host).SignIn(CancellationToken.None)).Result));
        Assert.Empty(busy.Asked);
    }

    /// <summary>An update feed that has a newer build and downloads it at once.</summary>
    private sealed class NewerBuild : IUpdateFeed
    {
        /// <summary>
        /// Always reports version "2.0.0" as newer, and its download finishes at once.
        /// </summary>
        public bool CanUpdate => true;
        public string? Notes => null;
        public Task<string?> FindNewerAsync(CancellationToken cancellationToken) => Task.FromResult<string?>("2.0.0");
        public Task DownloadAsync(Action<int> progress, CancellationToken cancellationToken) => Task.CompletedTask;
    }

    [Fact]
    public async Task UpdateRestartsOnlyWithAStagedUpdateAndTheApp()
    {
        using UpdateService updates = new(new NewerBuild(), () => true);
        App app = new();
        CreateSources sources = Sources with { Updates = updates, App = app };
        // Before a check nothing is staged, so no restart even with the app present.
        Assert.False(Ok(new UpdateController(sources.Host).Restart()).Restarting);

        // The check finds the newer build and downloads it, which stages the update.
        await updates.CheckAsync();
        // A staged update without the app still does not restart, and nothing is asked.
        Assert.False(Ok(new UpdateController((sources with { App = null }).Host).Restart()).Restarting);
        Assert.Empty(app.Asked);
        // With both a staged update and the app the restart happens, and the app records it.
        Assert.True(Ok(new UpdateController(sources.Host).Restart()).Restarting);
        Assert.Equal(["restart"], app.Asked);
    }
}
