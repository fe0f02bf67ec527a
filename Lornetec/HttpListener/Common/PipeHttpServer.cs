using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Lornetec.HttpListener.Common;

/// <summary>
/// Serves the app over a Windows named pipe instead of TCP: Kestrel with its named-pipe transport,
/// listening on <c>\\.\pipe\{pipeName}</c>. Where Kestrel has no named-pipe transport (outside
/// Windows) starting it throws, and the listener reports that it did not start.
/// </summary>
public sealed class PipeHttpServer : IServer
{
    private readonly IHost _kestrelHost;
    private readonly IServer _kestrel;

    public PipeHttpServer(string pipeName)
    {
        // A host that is never started: it only builds Kestrel, set up for the pipe, whose
        // StartAsync then serves the listener's own application.
        _kestrelHost = new HostBuilder()
            .ConfigureWebHost(web => web
                .UseKestrel(options => options.ListenNamedPipe(pipeName))
                .UseNamedPipes()
                .Configure(_ => { }))
            .Build();
        _kestrel = _kestrelHost.Services.GetRequiredService<IServer>();
    }

    public IFeatureCollection Features => _kestrel.Features;

    public Task StartAsync<TContext>(IHttpApplication<TContext> application, CancellationToken cancellationToken)
        where TContext : notnull =>
        _kestrel.StartAsync(application, cancellationToken);

    public Task StopAsync(CancellationToken cancellationToken) => _kestrel.StopAsync(cancellationToken);

    // The host's container made Kestrel, so disposing the host disposes it too.
    public void Dispose() => _kestrelHost.Dispose();
}
