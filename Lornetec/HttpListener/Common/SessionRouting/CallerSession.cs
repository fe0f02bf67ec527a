using Microsoft.AspNetCore.Http;

namespace Lornetec.HttpListener.Common.SessionRouting;

/// <summary>The Windows session a TCP caller runs in.</summary>
public static class CallerSession
{
    /// <summary>
    /// The session of the process at the far end of the request's connection, or null when the
    /// connection has no remote address or its owner can't be found.
    /// </summary>
    public static uint? Of(HttpContext context, Func<System.Net.IPAddress, int, uint?> sessionOf)
    {
        System.Net.IPAddress? remote = context.Connection.RemoteIpAddress;
        return remote is null ? null : sessionOf(remote, context.Connection.RemotePort);
    }
}
