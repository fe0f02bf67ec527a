/*
 * Works as ASP.NET Core middleware that compares each caller's session with this process's own
 * session, then either passes the request on or ends it with a JSON 403. The extension method
 * reads the process's session id once at registration. It also hands over two lookups that the
 * gate consults per request: one resolving a caller's session and one listing interactive
 * sessions.
 */
using System.Net.Http;
using System.Text.Json;
using Lornetec.HttpListener.Common;
using SessionRouting = Lornetec.HttpListener.Common.SessionRouting;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Lornetec.HttpListener.Create.Models;

namespace Lornetec.HttpListener.Create;

/// <summary>
///     Refuses requests owned by another interactive session with a 403. When the caller's
///     session can't be determined, the request is refused unless this instance's session is
///     the only interactive one.
/// </summary>
public sealed class SessionGate
{
    // Web defaults, so the error reads like the service's other JSON responses.
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly RequestDelegate _next;
    private readonly uint _ownSession;
    /// <summary>
    /// Yields a session id or null; it is passed to CallerSession.Of rather than called directly
    /// here.
    /// </summary>
    private readonly Func<System.Net.IPAddress, int, uint?> _sessionOf;
    /// <summary>
    /// Called again for each request whose caller is unresolved, so the answer follows sign-ins
    /// made after startup.
    /// </summary>
    private readonly Func<IReadOnlyCollection<uint>> _interactiveSessions;

    public SessionGate(
        RequestDelegate next,
        uint ownSession,
        Func<System.Net.IPAddress, int, uint?> sessionOf,
        Func<IReadOnlyCollection<uint>> interactiveSessions)
    {
        _next = next;
        _ownSession = ownSession;
        _sessionOf = sessionOf;
        _interactiveSessions = interactiveSessions;
    }

    public async Task InvokeAsync(HttpContext context)
    {
        var owner = SessionRouting.CallerSession.Of(context, _sessionOf);
        // Example with own session 2: a caller in 3 is refused as otherSession; an unknown caller
        // with sessions {2} passes; an unknown caller with {1,2} is refused as unknownSession.
        // IsOnlySession runs only for unknown callers.
        if (owner != _ownSession && (owner.HasValue || !IsOnlySession()))
        {
            context.Response.StatusCode = StatusCodes.Status403Forbidden;
            context.Response.ContentType = "application/json";
            await context.Response.WriteAsync(JsonSerializer.Serialize(owner.HasValue
                ? new CreateError
                {
                    Code = "otherSession",
                    Message = "Lornetec Create on this computer is running for another user. Each user needs their own; ask whoever runs your computers.",
                }
                : new CreateError
                {
                    Code = "unknownSession",
                    Message = "Lornetec Create couldn't tell which user on this computer this came from, and more than one is signed in, so it didn't answer. Try again; if it keeps happening, ask whoever runs your computers.",
                }, Json)).ConfigureAwait(false);
            // Returning without calling _next stops the pipeline, so later middleware never sees a
            // refused request.
            return;
        }

        await _next(context).ConfigureAwait(false);
    }

    private bool IsOnlySession()
    {
        var current = _interactiveSessions();
        // A null list, or one holding any other session, counts as shared.
        return current is not null
            && current.Count == 1
            && current.Contains(_ownSession);
    }
}

/// <summary>Registers <see cref="SessionGate"/> as middleware.</summary>
public static class SessionGateExtensions
{
    /// <summary>
    /// UseMiddleware feeds these values to the constructor after the RequestDelegate, in parameter
    /// order.
    /// </summary>
    public static IApplicationBuilder UseSessionGate(this IApplicationBuilder app) =>
        app.UseMiddleware<SessionGate>(
            (uint)System.Diagnostics.Process.GetCurrentProcess().SessionId,
            (Func<System.Net.IPAddress, int, uint?>)TcpSessionIdentifier.GetSessionIdForConnection,
            (Func<IReadOnlyCollection<uint>>)SessionRouting.InteractiveSessions.Current);
}
