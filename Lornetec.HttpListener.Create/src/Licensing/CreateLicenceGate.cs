using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

using Lornetec.HttpListener.Create.Models;

namespace Lornetec.HttpListener.Create.Licensing;

/// <summary>
/// Refuses creation requests until the service holds a licence that allows them.
/// </summary>
public sealed class CreateLicenceGate
{
    /// <summary>
    /// Web defaults write camelCase names, so a refusal's Code and Message come out as code and
    /// message, as they would under CreateJson.Options.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// StartsWithSegments matches whole segments and ignores case, so /create/v1x is outside this
    /// prefix and /Create/V1/x is inside it.
    /// </summary>
    private static readonly PathString CreatePath = new("/create/v1");

    /// <summary>Requests that may pass without a licence, so the licence's state can be learnt in the first place.</summary>
    private static readonly PathString[] Open = { new("/create/v1/license") };

    private readonly RequestDelegate _next;

    /// <summary>Builds the gate around the next stage of the pipeline.</summary>
    public CreateLicenceGate( RequestDelegate next )
    {
        _next = next;
    }

    /// <summary>Refuses the request with a structured error unless the service holds a licence that allows it.</summary>
    public async Task InvokeAsync( HttpContext context )
    {
        // Paths outside /create/v1, and the open ones, never touch the licence.
        if ( !RequiresLicence( context.Request.Path ) )
        {
            await _next( context ).ConfigureAwait( false );
            return;
        }

        // The licence is resolved from the request's services. The check can wait up to
        // CreateAccess.LicenceWait, and a client that disconnects cancels it through
        // RequestAborted.
        var refusal = await CreateAccess.LicenceRefusalAsync(
            context.RequestServices.GetRequiredService<ICreateLicence>(),
            context.RequestAborted ).ConfigureAwait( false );

        if ( refusal is not null )
        {
            // Status and content type must be set before the body is written, since the first
            // write sends the headers.
            context.Response.StatusCode = StatusCodes.Status403Forbidden;
            context.Response.ContentType = "application/json";
            await context.Response.WriteAsync( JsonSerializer.Serialize( refusal, Json ) ).ConfigureAwait( false );
            // Returning without calling _next ends the pipeline here.
            return;
        }

        await _next( context ).ConfigureAwait( false );
    }

    /// <summary>
    /// Whether a request to the given path needs a licence.
    /// Everything under <c>/create/v1</c> does, save the few that exist to learn the licence's
    /// state in the first place.
    /// </summary>
    internal static bool RequiresLicence( PathString path )
    {
        // Example: /create/v1/license/renew is open and /create/v1/licenses is not, because
        // segments are compared whole.
        return path.StartsWithSegments( CreatePath )
            && !Open.Any( open => path.StartsWithSegments( open ) );
    }
}
