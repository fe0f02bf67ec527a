using System.Text.Json;

using Lornetec.HttpListener.Create.Sources;

namespace Lornetec.HttpListener.Create;

/// <summary>
/// Make an endpoint usable without the listener's token.
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
public sealed class OpenWithoutTokenAttribute : Attribute;

/// <summary>
/// Refuse any request that changes something without presenting the
/// listener's token — which is what turns the port from a command channel a
/// web page can open into one only something that can read the token file
/// can use.
/// </summary>
public sealed class ListenerTokenGate
{
    private const string BearerPrefix = "Bearer ";

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly RequestDelegate _next;

    private readonly string _token;

    private readonly string _path;

    public ListenerTokenGate(RequestDelegate next, string token, string path)
    {
        _next = next;
        _token = token;
        _path = path;
    }

    public async Task InvokeAsync(HttpContext context)
    {
        if (!NeedsToken(context) || ListenerToken.Matches(_token, Presented(context.Request)))
        {
            await _next(context).ConfigureAwait(false);
            return;
        }

        context.Response.StatusCode = StatusCodes.Status401Unauthorized;
        context.Response.Headers.WWWAuthenticate = "Bearer realm=\"Lornetec Create\"";
        context.Response.ContentType = "application/json";
        // Web defaults give camelCase names: code and message.
        await context.Response.WriteAsync(JsonSerializer.Serialize(new Models.CreateError
        {
            Code = "tokenRequired",
            Message = $"A program on this computer must send the token in {_path} to change anything, in an Authorization: Bearer header or an {ListenerToken.Header} header.",
        }, Json)).ConfigureAwait(false);
    }

    private static bool NeedsToken(HttpContext context)
    {
        HttpRequest request = context.Request;
        // Reads and CORS preflights pass untouched; a preflight carries no custom headers, so it
        // could never present the token.
        if (HttpMethods.IsGet(request.Method) || HttpMethods.IsHead(request.Method) ||
            HttpMethods.IsOptions(request.Method))
        {
            return false;
        }

        Endpoint? endpoint = context.GetEndpoint();
        // With no endpoint, as before routing has run, the token is required; the attribute only
        // counts once routing has chosen an endpoint.
        return endpoint?.Metadata.GetMetadata<OpenWithoutTokenAttribute>() is null;
    }

    // The bearer header wins, then the one a browser can send.
    private static string? Presented(HttpRequest request)
    {
        string authorization = request.Headers.Authorization.ToString();
        // The scheme is matched case-insensitively, and Matches trims whitespace around the value.
        // Another scheme, such as Basic, falls through to the custom header.
        if (authorization.StartsWith(BearerPrefix, StringComparison.OrdinalIgnoreCase))
            return authorization[BearerPrefix.Length..];

        string header = request.Headers[ListenerToken.Header].ToString();
        // An empty header counts as no token, which Matches rejects.
        return header.Length > 0 ? header : null;
    }
}

public static class ListenerTokenGateExtensions
{
    public static IApplicationBuilder UseListenerToken(this IApplicationBuilder app, string token, string path) =>
        app.UseMiddleware<ListenerTokenGate>(token, path);
}
