namespace Lornetec.HttpListener.Create;

using Lornetec.HttpListener.Common;
using Lornetec.HttpListener.Common.SessionRouting;
using Lornetec.HttpListener.Create.Configuration;
using Lornetec.HttpListener.Create.Extensibility;
using Lornetec.HttpListener.Create.Licensing;
using Lornetec.HttpListener.Create.Models;
using Lornetec.HttpListener.Create.Services;
using Lornetec.HttpListener.Create.Sources;
using Lornetec.HttpListener.Create.Telemetry;
using log4net;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Connections;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

/// <summary>
/// The local HTTP service behind the Desktop host.
/// </summary>
/// <remarks>
/// Every step is synchronous right up to <c>StartAsync</c>.
/// </remarks>
public sealed class CreateListener : IDisposable
{
    /// <summary>The default port the listener uses.</summary>
    public const int DefaultPort = 5046;

    /// <summary>The in-product name, used to tell a caller which listener answered.</summary>
    public const string Product = "create";

    /// <summary>The name of the OpenAPI document the listener publishes.</summary>
    public const string OpenApiDocument = "openapi";

    private static readonly ILog Log = LogManager.GetLogger(typeof(CreateListener));

    private readonly int _port;
    private readonly TemplateCatalogue _templates;
    private readonly CreateSources _sources;
    private readonly CreateExtensions _extensions;
    private WebApplication? _app;

    public CreateListener(
        int port,
        ITemplateLibrary templates,
        CreateSources? sources = null,
        CreateExtensions? extensions = null)
    {
        // Ports run 1 to 65535; 0 is refused, so the URL always names the port this listener
        // reports.
        ArgumentOutOfRangeException.ThrowIfLessThan(port, 1);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(port, 65535);
        ArgumentNullException.ThrowIfNull(templates);

        _port = port;
        _templates = TemplateCatalogue.Of(templates);
        _sources = sources ?? CreateSources.FromFolder(
            Path.Combine(Path.GetTempPath(), "lornetec-create"), null, null, null, null);
        _extensions = extensions ?? CreateExtensions.BuiltIn();
    }

    public string? PipeName { get; init; }

    /// <summary>The port; fixed for the listener's life, since the URL it is opened at comes from it.</summary>
    public int Port => _port;

    /// <summary>
    /// Where the access token is stored.
    /// </summary>
    public string TokenPath => _sources.ListenerTokenPath;

    /// <summary>
    /// Whether the last <see cref="Run"/> failed because <see cref="Port"/> was taken.
    /// </summary>
    public bool PortInUse { get; private set; }

    /// <summary>
    /// Builds the service and starts it, returning once it is listening.
    /// </summary>
    public HttpListenerServiceResponse Run()
    {
        // _app stays set only after a successful start, because both failure paths clear it, so a
        // second Run reports running without rebuilding.
        if (_app is not null)
        {
            return HttpListenerServiceResponse.CreateRunning();
        }

        // Cleared per attempt, so a success after an earlier busy port does not still report it.
        PortInUse = false;

        var comparesRoot = _sources.ComparesRoot;
        DateTimeOffset now = _sources.Clock.GetUtcNow();
        // Runs outside the try, so a failure here propagates from Run instead of becoming an error
        // response.
        CompareCopies.RemoveOld(comparesRoot, now.UtcDateTime);

        try
        {
            string url = PipeName is null
                ? $"http://localhost:{_port}/"
                : $"\\\\.\\pipe\\{PipeName}";

            // Loaded once per start; the same value goes to the token middleware below.
            string token = ListenerToken.LoadOrCreate(TokenPath);

            WebApplicationBuilder builder = WebApplication.CreateBuilder();

            if (PipeName is null)
            {
                builder.WebHost.UseUrls(url);
            }
            else
            {
                // Registered after the builder's default server, so this pipe server is the one
                // resolved.
                builder.Services.AddSingleton<IServer>(new PipeHttpServer(PipeName));
            }

            // Framework logging goes only to log4net, and Microsoft and System categories below
            // Warning are dropped.
            builder.Logging.ClearProviders();
            builder.Logging.AddProvider(new Log4NetLoggerProvider());
            builder.Logging.AddFilter("Microsoft", LogLevel.Warning);
            builder.Logging.AddFilter("System", LogLevel.Warning);

            builder.Services.AddControllers(options =>
            {
                options.Filters.Add(new ProducesDefaultResponseTypeAttribute(typeof(CreateError)));

                // One log line per refusal, whatever the code.
                options.Filters.Add<RefusalTelemetry>();
            }).AddApplicationPart(typeof(CreateListener).Assembly)
                .AddJsonOptions(options => CreateJson.Configure(options.JsonSerializerOptions));

            builder.Services.AddListenerOpenApi(
                "Lornetec Create listener", CreateJson.Configure);

            // Error-code value checking on the generated reference.
            builder.Services.Configure<global::Microsoft.AspNetCore.OpenApi.OpenApiOptions>(
                OpenApiDocument, CreateErrorCodeSchema.AddTo);

            // A caller without an Origin passes through untouched.
            IReadOnlyCollection<string> origins = _sources.AllowedOrigins;
            builder.Services.AddCors(options => options.AddPolicy(
                "PrivateNetworkAccess",
                policy =>
                {
                    policy.SetIsOriginAllowed(origin => CreateOrigins.Allows(origins, origin));
                    policy.AllowAnyMethod();
                    policy.AllowAnyHeader();
                    // Credentials rule out a wildcard origin, so origins are matched by predicate
                    // instead.
                    policy.AllowCredentials();
                    policy.WithExposedHeaders("Access-Control-Allow-Private-Network");
                    // 86400 seconds lets a browser cache a preflight result for up to one day.
                    policy.SetPreflightMaxAge(TimeSpan.FromSeconds(86400L));
                }));

            builder.Services.AddSingleton<ITemplateLibrary>(_templates);
            // Registered as the interface and as its own type; both resolve to this one instance.
            builder.Services.AddSingleton(_templates);
            builder.Services.AddSingleton(_sources.Systems);
            builder.Services.AddSingleton(_sources.Host);
            builder.Services.AddSingleton<ICreateLicence>(_sources.Licence);
            builder.Services.AddSingleton<ICreatePolicy>(_sources.Policy);
            builder.Services.AddSingleton(_sources.Favourites);
            builder.Services.AddSingleton(_extensions);

            _app = builder.Build();

            // Before routing, so they run around whatever ends the request.
            _app.UseBadHttpRequestExceptionHandler();
            _app.UseRequestLogging();
            _app.Use(async (context, next) =>
            {
                try
                {
                    await next(context).ConfigureAwait(false);
                }
                catch (Exception exception) when (Reported(exception, context.RequestAborted))
                {
                    // Observed, not handled: the filter always declines, so the exception
                    // keeps climbing to the host's normal 500.
                    throw;
                }
            });
            _app.UsePrivateNetworkAccess();
            // CORS answers preflight requests itself, so they finish before the session, token and
            // licence checks.
            _app.UseCors("PrivateNetworkAccess");
            if (PipeName is null)
            {
                // Loopback TCP only; the pipe is not gated by session.
                _app.UseSessionGate();
            }

            // The token check comes before the licence gate, so requests without a valid token
            // never reach the licence.
            _app.UseListenerToken(token, TokenPath);
            _app.UseCreateLicenceGate();
            _app.MapControllers();

            _app.MapListenerOpenApi("/create/v1");

            // Exposes the product and engine name only.
            _app.MapGet("/ping", () => Results.Json(new PingResponse("desktop", Product)))
                .Produces<PingResponse>()
                .WithTags("Ping");

            _app.MapFallback(() => Results.Text(
                "The requested resource was not found.",
                statusCode: StatusCodes.Status404NotFound));

            // Blocks until listening; a taken port throws here, directly or as the inner
            // exception, which the first catch picks up.
            _app.StartAsync().GetAwaiter().GetResult();

            // Only once the host has started.
            _sources.Licence.Start();

            Log.Info($"{nameof(CreateListener)} started on {url}.");

            return HttpListenerServiceResponse.CreateRunning();
        }
        catch (Exception exception) when (exception is AddressInUseException or { InnerException: AddressInUseException })
        {
            // Half-built, so discard it; the next attempt starts over.
            _app?.DisposeAsync().AsTask().GetAwaiter().GetResult();
            // Cleared so the next Run builds afresh instead of reporting running.
            _app = null;
            PortInUse = true;

            var message = $"Port {_port} is already in use, so {nameof(CreateListener)} did not start.";
            Log.Error(message, exception);

            return HttpListenerServiceResponse.CreateError(message);
        }
        catch (Exception exception)
        {
            // Half-built, so the next attempt must start from scratch, not from a
            // half-built host.
            _app?.DisposeAsync().AsTask().GetAwaiter().GetResult();
            _app = null;

            Log.Error($"Unable to start {nameof(CreateListener)}.", exception);

            return HttpListenerServiceResponse.CreateError($"Unable to start {nameof(CreateListener)}: {exception.Message}");
        }
    }

    /// <inheritdoc cref="IDisposable.Dispose"/>
    public void Dispose()
    {
        if (_app is null)
        {
            return;
        }

        var app = _app;

        // On the thread pool the awaits never need the caller's synchronization context, so
        // blocking on them cannot wait on the calling thread.
        Task.Run(async () =>
        {
            await app.StopAsync().ConfigureAwait(false);
            await app.DisposeAsync().ConfigureAwait(false);
        }).GetAwaiter().GetResult();

        // Cleared so a second Dispose returns at once and Run can start again.
        _app = null;
    }

    /// <summary>
    /// Called from an exception filter, before the stack unwinds; always returns false so the catch
    /// body never runs.
    /// </summary>
    private bool Reported(Exception exception, CancellationToken requestAborted)
    {
        // Exceptions on requests the client aborted are not reported; ReportError may be null.
        if (!requestAborted.IsCancellationRequested)
        {
            _sources.ReportError?.Invoke(exception);
        }

        return false;
    }
}
