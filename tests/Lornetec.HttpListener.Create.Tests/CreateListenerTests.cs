/*
 * Starts one listener per test class through the StartedListener fixture and probes its gates over
 * HTTP: the token gate on a POST, the CORS answer to a preflight, and the licence gate on the
 * create routes. The tests share the fixture's client and token.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;

namespace Lornetec.HttpListener.Create.Tests;

/// <summary>The gates of a CreateListener started as examples/Listener starts it.</summary>
public sealed class CreateListenerTests(StartedListener listener) : IClassFixture<StartedListener>
{
    private readonly HttpClient _client = listener.Client;
    private readonly string _token = listener.Token;

    /// <summary>
    /// Builds a new message on each call, since HttpClient refuses to send the same
    /// HttpRequestMessage twice. The body carries a productKey field.
    /// </summary>
    private static HttpRequestMessage Activation() =>
        new(HttpMethod.Post, "/create/v1/license/activate") { Content = JsonContent.Create(new { productKey = "ABCD-EFGH-IJKL-MNOP" }) };

    [Fact]
    public async Task TokenGateRefusesAPostWithoutTheTokenAndPassesItWithIt()
    {
        HttpResponseMessage without = await _client.SendAsync(Activation());
        Assert.Equal(HttpStatusCode.Unauthorized, without.StatusCode);
        Assert.Contains("\"tokenRequired\"", await without.Content.ReadAsStringAsync());

        HttpRequestMessage wrong = Activation();
        // Drops the token's first character and appends one, so the value keeps the token's length
        // but not its text.
        wrong.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token[1..] + "0");
        Assert.Equal(HttpStatusCode.Unauthorized, (await _client.SendAsync(wrong)).StatusCode);

        HttpRequestMessage bearer = Activation();
        bearer.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token);
        // Only 401 is ruled out here. Whatever the activation itself answers once past the gate is
        // not checked.
        Assert.NotEqual(HttpStatusCode.Unauthorized, (await _client.SendAsync(bearer)).StatusCode);

        HttpRequestMessage header = Activation();
        // The token is also accepted on the listener's own header, without the Bearer scheme.
        header.Headers.Add(ListenerToken.Header, _token);
        Assert.NotEqual(HttpStatusCode.Unauthorized, (await _client.SendAsync(header)).StatusCode);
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
        // The listed origin is echoed back as the single allowed origin, not as a wildcard.
        Assert.Equal("https://compare.example", allowed.Headers.GetValues("Access-Control-Allow-Origin").Single());

        HttpResponseMessage refused = await Preflight("https://elsewhere.example");
        // A refused origin gets no allow header at all, rather than a different one.
        Assert.False(refused.Headers.Contains("Access-Control-Allow-Origin"));
    }

    [Fact]
    public async Task LicenceGateRefusesACreateRouteButNotTheLicenceRoutes()
    {
        HttpResponseMessage gated = await _client.GetAsync("/create/v1/templates");
        // A GET without a token gets 403 rather than 401, so it reaches the licence gate. The
        // fixture's listener holds no licence.
        Assert.Equal(HttpStatusCode.Forbidden, gated.StatusCode);
        Assert.Contains("\"notLicensed\"", await gated.Content.ReadAsStringAsync());

        Assert.Equal(HttpStatusCode.OK, (await _client.GetAsync("/create/v1/license/status")).StatusCode);
    }
}
