using Lornetec.Ioc;
using Microsoft.ApplicationInsights.DataContracts;

namespace Lornetec.AppInsights;

/// <summary>
/// Sends tracked operations to Application Insights while telemetry is active.
/// </summary>
public sealed class AppInsightsModule : BaseIocModule
{
    private static int subscribed;

    public override void Register(IocContainer container)
    {
        // Once per process, however many containers load the module.
        if (Interlocked.Exchange(ref subscribed, 1) == 0)
        {
            TrackInsightsPubSub.Instance.CustomRequestTracked += Send;
        }
    }

    private static void Send(LoggingDto dto)
    {
        if (!TelemetryClientProvider.IsActive)
        {
            return;
        }

        var request = new RequestTelemetry(dto.Name, DateTimeOffset.UtcNow - dto.Duration, dto.Duration, dto.Success ? "200" : "500", dto.Success);
        foreach (var (key, value) in dto.Properties)
        {
            request.Properties[key] = value;
        }

        TelemetryClientProvider.Client.TrackRequest(request);
    }
}
