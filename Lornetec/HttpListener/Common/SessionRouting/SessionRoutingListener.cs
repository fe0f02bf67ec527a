using System.Net.Http.Json;

namespace Lornetec.HttpListener.Common.SessionRouting;

/// <summary>
/// The machine-wide session-routing service: on a machine several people use at once it owns the
/// listener's port and hands each request to the listener of the caller's session.
/// </summary>
public static class SessionRoutingListener
{
    /// <summary>What the router names itself as in its <see cref="PingResponse"/>.</summary>
    public const string Engine = "sessionRouter";

    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Whether the router answers on <paramref name="port"/> for <paramref name="product"/>. Nothing
    /// listening, or another program on the port, counts as not serving.
    /// </summary>
    public static bool IsServing(int port, string product)
    {
        try
        {
            using HttpClient client = new() { Timeout = Wait };
            PingResponse? ping = client.GetFromJsonAsync<PingResponse>($"http://localhost:{port}/ping")
                .GetAwaiter().GetResult();
            return ping is not null &&
                   string.Equals(ping.Engine, Engine, StringComparison.OrdinalIgnoreCase) &&
                   string.Equals(ping.Product, product, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException or NotSupportedException)
        {
            return false;
        }
    }
}
