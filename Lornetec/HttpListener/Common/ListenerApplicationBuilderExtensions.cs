using System.Diagnostics;
using log4net;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Lornetec.HttpListener.Common;

/// <summary>The shared middleware every listener puts in front of its own.</summary>
public static class ListenerApplicationBuilderExtensions
{
    private static readonly ILog Log = LogManager.GetLogger(typeof(ListenerApplicationBuilderExtensions));

    /// <summary>
    /// Answers a request Kestrel found malformed (too large, bad headers, a broken body) with its
    /// status code instead of a 500.
    /// </summary>
    public static IApplicationBuilder UseBadHttpRequestExceptionHandler(this IApplicationBuilder app) =>
        app.Use(async (context, next) =>
        {
            try
            {
                await next(context).ConfigureAwait(false);
            }
            catch (BadHttpRequestException exception) when (!context.Response.HasStarted)
            {
                Log.Warn($"Bad request {context.Request.Method} {context.Request.Path}: {exception.Message}");
                context.Response.Clear();
                context.Response.StatusCode = exception.StatusCode;
            }
        });

    /// <summary>One log line per request: method, path, status and time taken.</summary>
    public static IApplicationBuilder UseRequestLogging(this IApplicationBuilder app) =>
        app.Use(async (context, next) =>
        {
            long started = Stopwatch.GetTimestamp();
            try
            {
                await next(context).ConfigureAwait(false);
            }
            finally
            {
                Log.Info($"{context.Request.Method} {context.Request.Path} -> {context.Response.StatusCode} " +
                         $"in {Stopwatch.GetElapsedTime(started).TotalMilliseconds:0} ms");
            }
        });

    /// <summary>
    /// Answers the browser's private-network preflight: a public page may call this loopback
    /// listener only when the preflight response carries Access-Control-Allow-Private-Network.
    /// The CORS policy still decides whether the origin is allowed at all.
    /// </summary>
    public static IApplicationBuilder UsePrivateNetworkAccess(this IApplicationBuilder app) =>
        app.Use((context, next) =>
        {
            HttpRequest request = context.Request;
            if (HttpMethods.IsOptions(request.Method) &&
                string.Equals(request.Headers["Access-Control-Request-Private-Network"], "true", StringComparison.OrdinalIgnoreCase))
            {
                context.Response.Headers["Access-Control-Allow-Private-Network"] = "true";
            }

            return next(context);
        });
}
