using log4net;
using Lornetec.AppInsights;
using Sentry;

namespace Lornetec.ExceptionHandling;

/// <summary>
/// Logs a handed-over exception at its level and reports it to Application Insights when
/// telemetry is active and to Sentry when Sentry was started.
/// </summary>
public sealed class ExceptionsProcessor(ISystemInfoProvider systemInfo)
{
    private static readonly ILog Log = LogManager.GetLogger(typeof(ExceptionsProcessor));

    public void ProcessException(Exception exception, LogLevel logLevel)
    {
        switch (logLevel)
        {
            case LogLevel.Fatal:
                Log.Fatal("Unhandled exception" + Environment.NewLine + systemInfo.ExtendedSystemInformation, exception);
                break;
            case LogLevel.Error:
                Log.Error("Unhandled exception", exception);
                break;
            default:
                Log.Warn("Unhandled exception", exception);
                break;
        }

        Report(exception, logLevel);
    }

    public void ProcessAccessViolationException(AccessViolationException exception)
    {
        // The process state may be corrupt: log and report without touching anything else.
        Log.Fatal("Access violation", exception);
        Report(exception, LogLevel.Fatal);
    }

    private static void Report(Exception exception, LogLevel logLevel)
    {
        if (TelemetryClientProvider.IsActive)
        {
            TelemetryClientProvider.Client.TrackException(exception, new Dictionary<string, string> { ["level"] = logLevel.ToString() });
        }

        if (SentrySdk.IsEnabled)
        {
            SentrySdk.CaptureException(exception);
        }
    }
}
