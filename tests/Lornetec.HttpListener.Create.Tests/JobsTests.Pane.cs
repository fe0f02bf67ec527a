/*
 * Tests the pane's own jobs, using the shared setup and helpers from the other part of the class.
 * Favourites are replaced as a whole set and merged with what another store on the same file
 * saved. Pane-only posts are checked by Origin through a real HTTP host. Pane log entries are
 * stamped, filtered and capped, and telemetry events are pseudonymised or dropped before reaching
 * a recording sender.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Lornetec.HttpListener.Create.Controllers;
using Lornetec.HttpListener.Create.Services;
using Lornetec.HttpListener.Create.Telemetry;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Mvc;

namespace Lornetec.HttpListener.Create.Tests;

/// <summary>The pane's own jobs (favourites, pane log, telemetry) and the rules they rest on.</summary>
public sealed partial class GatedJobsTests
{
    [Fact]
    public void FavouritesReplaceTheWholeSetYetKeepWhatAnotherListenerStarred()
    {
        FavouritesController favourites = new(Sources.Favourites);
        // Cleaned: repeats and ids that are no template id are dropped.
        Assert.Equal(["nda", "future"], Ok(favourites.Replace(new() { TemplateIds = ["nda", "future", "nda", "../up", " padded"] })).TemplateIds);
        Assert.Equal(["future"], Ok(favourites.Replace(new() { TemplateIds = ["future"] })).TemplateIds);

        // Another listener over the same file stars "lease" meanwhile; this one's next save keeps it.
        FavouriteStore other = new(Sources.Favourites.FilePath);
        // The other store lists the file before saving, then adds "lease" beside "future".
        other.List();
        other.Save(["future", "lease"]);
        // This store's set of future and nda comes back with "lease" appended, since the other
        // store added it after this store's last save.
        Assert.Equal(["future", "nda", "lease"], Ok(favourites.Replace(new() { TemplateIds = ["future", "nda"] })).TemplateIds);

        // A missing set is refused, not taken for an empty one.
        Assert.Equal((400, "favouritesInvalid"), Refusal(favourites.Replace(new()).Result));
        Assert.Equal(["future", "nda", "lease"], Ok(favourites.List()).TemplateIds);
    }

    [Fact]
    public async Task PaneOnlyJobsRefuseAPageFromAnotherOriginButNotThePaneOrALocalCaller()
    {
        await using WebApplication app = await ControllersAsync();
        using HttpClient client = new() { BaseAddress = new Uri(app.Urls.First()) };
        // The Origin header is added only when one is given, so null stands for a caller sending
        // none.
        async Task<HttpResponseMessage> Post(string? origin, string message)
        {
            HttpRequestMessage request = new(HttpMethod.Post, "/create/v1/pane-log")
            {
                Content = JsonContent.Create(new { entries = new[] { new { level = "error", message } } }),
            };
            if (origin is not null)
                request.Headers.Add("Origin", origin);
            return await client.SendAsync(request);
        }

        // A foreign origin gets 403 with originRefused in its body, and its message never reaches
        // the log.
        HttpResponseMessage refused = await Post("https://elsewhere.example", "from a page");
        Assert.Equal(HttpStatusCode.Forbidden, refused.StatusCode);
        Assert.Contains("\"originRefused\"", await refused.Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.NoContent, (await Post("https://compare.example", "from the pane")).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await Post(null, "from a local caller")).StatusCode);
        // Only the two accepted posts are logged, in the order they arrived.
        Assert.Equal(["from the pane", "from a local caller"], Sources.PaneLog.Entries.Select(entry => entry.Message));
    }

    /// <summary>
    /// A clock fixed at one instant, so arrival stamps can be compared exactly.
    /// </summary>
    private sealed class At(DateTimeOffset now) : TimeProvider
    {
        public override DateTimeOffset GetUtcNow() => now;
    }

    [Fact]
    public void PaneLogKeepsThePanesEntriesStampedOnArrival()
    {
        DateTimeOffset now = new(2026, 12, 13, 21, 0, 0, TimeSpan.Zero);
        var sources = Sources with { Clock = new At(now) };
        // The first entry has no At or Source and gets the arrival time and "pane"; the second
        // keeps its own time and "boot".
        Assert.IsType<NoContentResult>(new PaneLogController(sources.Host).Add(new()
        {
            Entries = [new() { Level = "error", Message = "Word refused the range" }, new() { At = now.AddMinutes(-1), Level = "info", Source = "boot", Message = "pane up" }],
        }));
        Assert.Equal(
            [new PaneLogEntry(now, "error", "pane", "Word refused the range"), new PaneLogEntry(now.AddMinutes(-1), "info", "boot", "pane up")],
            sources.PaneLog.Entries);
    }

    [Fact]
    public void PaneLogTakesAtMost50EntriesAPostAndKeepsOnlyErrorsWarningsAndBootInfo()
    {
        // Sixty entries are posted: the first 50 include the "form" info and the blank error,
        // which are dropped, so w0 to w47 remain.
        PaneLogRequestEntry[] entries =
        [
            new() { Level = "info", Source = "form", Message = "chatter" },
            new() { Level = "error", Message = " " },
            .. Enumerable.Range(0, 58).Select(index => new PaneLogRequestEntry { Level = "warn", Message = $"w{index}" }),
        ];
        new PaneLogController(Sources.Host).Add(new() { Entries = entries });
        Assert.Equal(Enumerable.Range(0, 48).Select(index => $"w{index}"), Sources.PaneLog.Entries.Select(entry => entry.Message));
    }

    private sealed class Sender(List<SentTelemetry> sent) : ITelemetrySender
    {
        public void Send(SentTelemetry telemetry) => sent.Add(telemetry);
    }

    /// <summary>The telemetry controller over the program's CreateTelemetry, with every stream on, sending into <paramref name="sent"/>.</summary>
    private TelemetryController Telemetry(List<SentTelemetry> sent) => new((Sources with
    {
        Telemetry = new CreateTelemetry(new Sender(sent), _ => true, () => new TelemetryContext("dev", "1.0.0", "firm", 0, new byte[32]), TimeProvider.System),
    }).Host, Catalogue);

    private static IReadOnlyDictionary<string, JsonElement> Properties(string json) =>
        JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(json)!;

    [Fact]
    public void TelemetryForwardsThePanesEventsAndErrorsWithTemplatesPseudonymised()
    {
        List<SentTelemetry> sent = [];
        TelemetryController telemetry = Telemetry(sent);
        Assert.IsType<NoContentResult>(telemetry.Track(new()
        {
            Name = "Template.Chosen",
            Properties = Properties("""{"template":"nda","kind":"template","from":"search","colour":"red"}"""),
        }));
        Assert.IsType<NoContentResult>(telemetry.Error(new() { Stage = "boot", Type = "TypeError", Components = ["start.js"] }));

        Assert.Equal(["Template.Chosen", "Error"], sent.Select(each => each.Name));
        IReadOnlyDictionary<string, string> chosen = sent[0].Properties;
        // The pane's surface is added, from is passed on, template is replaced by a pseudonym, and
        // the unknown colour property is dropped.
        Assert.Equal(("pane", "search"), (chosen["surface"], chosen["from"]));
        Assert.NotEqual("nda", chosen["template"]);
        Assert.False(chosen.ContainsKey("colour"));
        // Errors are tagged with the pane as both area and surface.
        Assert.Equal(("pane", "pane"), (sent[1].Properties["area"], sent[1].Properties["surface"]));
    }

    [Fact]
    public void TelemetryDropsNamesOutsideTheCatalogueAndTheDesktopsOwn()
    {
        List<SentTelemetry> sent = [];
        TelemetryController telemetry = Telemetry(sent);
        // Made.Up is not in the catalogue and Setting.Changed is the desktop's own, so both answer
        // 204 yet nothing is sent.
        Assert.IsType<NoContentResult>(telemetry.Track(new() { Name = "Made.Up" }));
        Assert.IsType<NoContentResult>(telemetry.Track(new() { Name = "Setting.Changed", Properties = Properties("""{"setting":"docId","value":"on"}""") }));
        Assert.Empty(sent);
    }
}
