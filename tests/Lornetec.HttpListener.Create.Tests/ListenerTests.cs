/*
 * Tests the listener's SessionGate middleware in a minimal ASP.NET Core app, in front of a stub
 * route, and tests the owner-only token file that ListenerToken keeps on disk.
 */
using System.Net;
using System.Net.Http.Headers;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Logging;

namespace Lornetec.HttpListener.Create.Tests;

public class ListenerTests
{
    // The listener's gates in front of a route that answers 200, on a free loopback port.
    private static async Task<WebApplication> StartAsync(Action<WebApplication> gates)
    {
        // Providers are cleared to keep test output quiet. Port 0 lets Kestrel pick a free port,
        // read back through app.Urls. The gates are added before the route is mapped, so they run
        // in front of it.
        WebApplicationBuilder builder = WebApplication.CreateBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        WebApplication app = builder.Build();
        gates(app);
        app.MapMethods("/create/v1/favourites", ["GET", "PUT"], () => "ok");
        await app.StartAsync();
        return app;
    }

    [Fact]
    public async Task SessionGateRefusesOtherAndUnknownSessionsUnlessOnlyOneIsSignedIn()
    {
        // The gate gets its own session, 1, a lookup from the caller's address and port to a
        // session, and a list of signed-in sessions. Both lambdas read the local variables on each
        // request, so reassigning them changes the next request.
        uint? caller = 2;
        IReadOnlyCollection<uint> signedIn = [1, 2];
        await using WebApplication app = await StartAsync(a => a.UseMiddleware<SessionGate>(
            1u,
            (Func<IPAddress, int, uint?>)((_, _) => caller),
            (Func<IReadOnlyCollection<uint>>)(() => signedIn)));
        using HttpClient client = new() { BaseAddress = new Uri(app.Urls.First()) };

        // Caller 2, gate 1, both signed in: 403 with otherSession.
        HttpResponseMessage other = await client.GetAsync("/create/v1/favourites");
        Assert.Equal(HttpStatusCode.Forbidden, other.StatusCode);
        Assert.Contains("\"code\":\"otherSession\"", await other.Content.ReadAsStringAsync());

        // No session found for the caller: 403 with unknownSession.
        caller = null;
        HttpResponseMessage unknown = await client.GetAsync("/create/v1/favourites");
        Assert.Equal(HttpStatusCode.Forbidden, unknown.StatusCode);
        Assert.Contains("\"code\":\"unknownSession\"", await unknown.Content.ReadAsStringAsync());

        // With only one session signed in, even the unknown caller passes.
        signedIn = [1];
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/create/v1/favourites")).StatusCode);

        // A caller in the gate's own session passes while two sessions are signed in.
        caller = 1;
        signedIn = [1, 2];
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/create/v1/favourites")).StatusCode);
    }

    [Fact]
    public void TokenIsMintedOwnerOnlyKeptAcrossLoadsAndReplacedWhenDamaged()
    {
        // A new folder that doesn't exist yet. LoadOrCreate creates it together with the file.
        string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), ListenerToken.FileName);
        string token = ListenerToken.LoadOrCreate(path);
        // 64 lowercase hex characters.
        Assert.Matches("^[0-9a-f]{64}$", token);
        Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(path));
        // Widens the mode past owner-only. The next load returns the same token and narrows the
        // mode back to owner read and write.
        File.SetUnixFileMode(path, (UnixFileMode)0b110_100_100);
        Assert.Equal(token, ListenerToken.LoadOrCreate(path));
        Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(path));

        // Content that isn't a token is replaced by a new one, which TryRead then returns.
        File.WriteAllText(path, "not a token");
        string minted = ListenerToken.LoadOrCreate(path);
        Assert.NotEqual(token, minted);
        Assert.Equal(minted, ListenerToken.TryRead(path));
        Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(path));
    }
}
