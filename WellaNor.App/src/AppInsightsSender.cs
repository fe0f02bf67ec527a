/*
 * Sends telemetry events to Application Insights through one TelemetryClient built in the
 * constructor. Its shared context stamps every event with the role name, the install id (as role
 * instance, user, account, device and node), the OS version and the application version. Send
 * records each event as a custom event, and a failure is logged rather than thrown. Dispose
 * flushes and then disposes the configuration, so it belongs after the last Send.
 */
using Lornetec.AppInsights;
using Lornetec.HttpListener.Create.Telemetry;
using log4net;
using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.Channel;
using Microsoft.ApplicationInsights.Extensibility;
using Microsoft.ApplicationInsights.Extensibility.Implementation;
using System.Collections.Generic;

namespace WellaNor.App;

/// <summary>Application Insights sink for the telemetry lanes. Every event
/// is tagged with the install id and the application version.</summary>
internal sealed class AppInsightsSender : ITelemetrySender, System.IDisposable
{
    public const string RoleName = "WellaNor";
    static readonly ILog log = LogManager.GetLogger(typeof(AppInsightsSender));
    readonly TelemetryConfiguration configuration;
    readonly TelemetryClient client;

    public AppInsightsSender(string installId, string version,
        Microsoft.ApplicationInsights.Channel.ITelemetryChannel? channel = null)
    {
        configuration = new TelemetryConfiguration { ConnectionString = "InstrumentationKey=" + TelemetryClientProvider.InstrumentationKey };
        // A caller-supplied channel replaces the default in-memory channel, which buffers events
        // before sending them.
        configuration.TelemetryChannel = channel ?? new InMemoryChannel();
        client = new TelemetryClient(configuration);

        Microsoft.ApplicationInsights.DataContracts.TelemetryContext context = client.Context;
        context.Cloud.RoleName = RoleName;
        context.Cloud.RoleInstance = installId;
        context.User.Id = installId;
        context.User.AccountId = installId;
        context.User.AuthenticatedUserId = null;
        context.Device.Id = installId;
        context.Device.OperatingSystem = System.Environment.OSVersion.VersionString;
        context.Device.Type = "PC";
        context.Component.Version = version;
        context.Location.Ip = "0.0.0.0";
        context.GetInternalContext().NodeName = installId;
    }

    public void Send(SentTelemetry telemetry)
    {
        try
        {
            // The properties are copied into a new dictionary before they are passed on.
            client.TrackEvent(telemetry.Name,
                new Dictionary<string, string>(telemetry.Properties));
        }
        catch (System.Exception ex)
        {
            log.Warn("Application Insights did not take " + telemetry.Name, ex);
        }
    }

    public void Dispose()
    {
        try
        {
            // Flushing first lets buffered events leave before the configuration is disposed, and
            // a failed flush still lets disposal run.
            client.Flush();
        }
        catch (System.Exception ex)
        {
            log.Warn("Application Insights could not flush at exit", ex);
        }
        configuration.Dispose();
    }
}
