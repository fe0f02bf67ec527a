// Stand-in for the maker's licence server (the service Lornetec.Licensing's LicenseServerClient
// calls). It listens on loopback only and refuses every activation, renewal and trial, whatever it
// is sent: it never issues a licence.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace Lornetec.Stubs.LicenceServer;

public sealed class RefusingLicenceServer : IAsyncDisposable
{
    private readonly WebApplication _app;

    private RefusingLicenceServer(WebApplication app, Uri address)
    {
        _app = app;
        Address = address;
    }

    /// <summary>Where it listens, for the LORNETEC_LICENSE_SERVER setting.</summary>
    public Uri Address { get; }

    /// <summary>Starts on 127.0.0.1 at <paramref name="port"/>; 0 takes a free port.</summary>
    public static async Task<RefusingLicenceServer> StartAsync(int port = 0)
    {
        WebApplicationBuilder builder = WebApplication.CreateBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        WebApplication app = builder.Build();

        // No key is on record here, so no key is found; a trial is never granted.
        app.MapPost("/v1/activate", () => Refuse(StatusCodes.Status404NotFound, "No licence is on record for this product key."));
        app.MapPost("/v1/renew", () => Refuse(StatusCodes.Status404NotFound, "No licence is on record for this product key."));
        app.MapPost("/v1/trial", () => Refuse(StatusCodes.Status403Forbidden, "No trial is offered for this product."));
        app.MapPost("/v1/deactivate", () => Refuse(StatusCodes.Status404NotFound, "No licence is on record for this product key."));

        await app.StartAsync().ConfigureAwait(false);
        return new RefusingLicenceServer(app, new Uri(app.Urls.First() + "/"));
    }

    private static IResult Refuse(int status, string message) => Results.Json(new { message }, statusCode: status);

    public ValueTask DisposeAsync() => _app.DisposeAsync();
}
