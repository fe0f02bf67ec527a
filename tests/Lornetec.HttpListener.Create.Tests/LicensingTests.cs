/*
 * Checks that CreateLicenceService stays unlicensed when activation fails, once against the
 * refusing stub server and once against a loopback port where nothing listens, and that each
 * failure carries its error code.
 */
using System.Net;
using System.Net.Sockets;
using Lornetec.HttpListener.Create.Licensing;
using Lornetec.Licensing.Activation.Server;
using Lornetec.Stubs.LicenceServer;

namespace Lornetec.HttpListener.Create.Tests;

public class LicensingTests
{
    [Fact]
    public async Task ActivationIsRefusedWithTheServersReasonAndTheStatusStaysUnlicensed()
    {
        await using RefusingLicenceServer server = await RefusingLicenceServer.StartAsync();
        using CreateLicenceService licence = new(new CreateLicenceDependencies
        {
            Http = new LicenseServerHttpClientProvider(server.Address.ToString()),
        });

        // The key comes with surrounding spaces and a label before the colon. It still reaches the
        // server, whose notFound comes back as the error code.
        CreateActivationResult refused = await licence.ActivateAsync(" lornetec-create: ABCD-EFGH-IJKL-MNOP ");

        Assert.False(refused.Success);
        Assert.Equal("notFound", refused.ErrorCode);
        Assert.False(refused.Status.Licensed);
        Assert.False(licence.Status.Licensed);
        // Renewing after a refusal leaves the service unlicensed too.
        Assert.False((await licence.RenewBeforeRefusingAsync()).Licensed);
    }

    [Fact]
    public async Task ActivationWithNoServerListeningReportsCouldNotConnect()
    {
        // A port that was free a moment ago, so nothing answers on it.
        TcpListener probe = new(IPAddress.Loopback, 0);
        // The port is freed at once, so a connection to it is refused and activation reports
        // couldNotConnect.
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();

        using CreateLicenceService licence = new(new CreateLicenceDependencies
        {
            Http = new LicenseServerHttpClientProvider($"http://127.0.0.1:{port}/"),
        });

        CreateActivationResult refused = await licence.ActivateAsync("ABCD-EFGH-IJKL-MNOP");

        Assert.Equal("couldNotConnect", refused.ErrorCode);
        Assert.False(licence.Status.Licensed);
    }
}
