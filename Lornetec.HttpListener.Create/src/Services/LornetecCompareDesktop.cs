namespace Lornetec.HttpListener.Create.Services;

using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json.Nodes;

/// <summary>
/// Talks to Lornetec Compare running on this computer through its <c>v2</c> API.
/// </summary>
/// <remarks>
/// Each listener port is asked for <c>/v2/capabilities</c> first, which is also how we learn that
/// the app answering there can compare files by their path. Then the compare is posted, and all we
/// need back is whether it was accepted.
/// </remarks>
public sealed class LornetecCompareDesktop
{
    /// <summary>The local ports the desktop is looked for on, in order.</summary>
    public static readonly IReadOnlyList<Uri> Listeners =
    [
        new("http://localhost:4764"),
        new("http://localhost:4765"),
        new("http://localhost:4766"),
    ];

    /// <summary>
    /// How long to wait for any one port to answer with its capabilities.
    /// </summary>
    static readonly TimeSpan Probe = TimeSpan.FromSeconds(2);

    readonly HttpClient http;
    readonly IReadOnlyList<Uri>? listeners;

    public LornetecCompareDesktop(HttpClient http, IReadOnlyList<Uri>? listeners = null)
    {
        this.http = http;
        this.listeners = listeners;
    }

    /// <summary>
    /// Asks the desktop to compare two files on this computer.
    /// </summary>
    public async Task<Result> CompareAsync(string older, string newer, CancellationToken cancellationToken)
    {
        // A null list means the default ports. They are tried in order, and the first port that
        // reports its capabilities decides the result.
        foreach (var listener in listeners ?? Listeners)
        {
            var capabilities = await CapabilitiesAsync(listener, cancellationToken).ConfigureAwait(false);
            if (capabilities is null) continue;

            IReadOnlyCollection<string?> features;
            // A missing or null path gives no features. A non-object, a non-array or a non-string
            // entry throws InvalidOperationException, which counts as none.
            try { features = [.. capabilities["capabilities"]?["features"]?.AsArray().Select(feature => (string?)feature) ?? []]; }
            catch (InvalidOperationException) { features = []; }

            // The ports after this one are not tried: an older desktop here is reported rather
            // than skipped.
            if (!features.Contains("local-file-paths"))
                return new(Outcome.TooOld, "This Lornetec Compare can't compare files by their place on this computer: update it, then try again.");

            // The relative path resolves against the listener's root, so a listener with a path
            // loses its last segment.
            using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(listener, "v2/compare"))
            {
                Content = JsonContent.Create(new { older, newer, trackChanges = true }),
            };

            try
            {
                request.Headers.Add("X-Requested-With", "XMLHttpRequest");
                using var response = await http.SendAsync(request, cancellationToken)
                    .ConfigureAwait(false);
                // Only the status matters; the body is never read.
                return response.IsSuccessStatusCode
                    ? new(Outcome.Opened, "Opened in Lornetec Compare.")
                    : new(Outcome.Failed, $"Lornetec Compare couldn't compare them ({(int)response.StatusCode}).");
            }
            catch (HttpRequestException error)
            {
                return new(Outcome.Failed, "Lornetec Compare stopped answering: " + error.Message);
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                return new(Outcome.Failed, "Lornetec Compare didn't answer in time. Check it's open, then try again.");
            }
        }

        return new(Outcome.NotRunning, "Lornetec Compare isn't open on this computer. Open it and try again, or compare them in Check below.");
    }

    async Task<JsonNode?> CapabilitiesAsync(Uri listener, CancellationToken cancellationToken)
    {
        // linked, so the shared token still cancels while we add our own deadline on top
        using var probe = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // Two seconds per port, so up to about six seconds across the three defaults before
        // NotRunning.
        probe.CancelAfter(Probe);

        using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(listener, "v2/capabilities"));
        try
        {
            request.Headers.Add("X-Requested-With", "XMLHttpRequest");
            using var response = await http.SendAsync(request, probe.Token).ConfigureAwait(false);
            return response.IsSuccessStatusCode
                ? JsonNode.Parse(await response.Content.ReadAsStringAsync(probe.Token).ConfigureAwait(false))
                : null;
        }
        // nothing listening there, or something that isn't the desktop answering
        catch (Exception error) when (error is HttpRequestException or OperationCanceledException or System.Text.Json.JsonException)
        {
            return null;
        }
    }

    public enum Outcome { Opened, NotRunning, TooOld, Failed }

    public sealed record Result(Outcome Outcome, string Message);
}
