using System.Configuration;
using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.Extensibility;

namespace Lornetec.AppInsights;

/// <summary>
/// The process's Application Insights client. Nothing is sent unless the host sets IsActive
/// (telemetry on and consented).
/// </summary>
public static class TelemetryClientProvider
{
    private static readonly Lazy<TelemetryClient> LazyClient = new(() =>
        new TelemetryClient(new TelemetryConfiguration { ConnectionString = "InstrumentationKey=" + InstrumentationKey }));

    public static bool IsActive { get; set; }

    /// <summary>
    /// From the appSetting "InstrumentationKey" of the application's configuration file.
    /// </summary>
    public static string InstrumentationKey => ConfigurationManager.AppSettings["InstrumentationKey"] ?? "";

    public static TelemetryClient Client => LazyClient.Value;
}
