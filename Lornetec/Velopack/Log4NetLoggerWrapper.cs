/*
 * Forwards Velopack's log calls to a log4net logger named "Velopack", mapping each Velopack level
 * onto the nearest log4net level and passing the message and exception through as they are.
 */
using log4net;
using Velopack.Logging;

namespace Lornetec.Velopack;

/// <summary>Velopack's log lines, into log4net.</summary>
public sealed class Log4NetLoggerWrapper : IVelopackLogger
{
    private static readonly ILog Logger = LogManager.GetLogger("Velopack");

    public void Log(VelopackLogLevel logLevel, string? message, Exception? exception)
    {
        switch (logLevel)
        {
            // log4net has no trace level, so trace lines are logged as debug.
            case VelopackLogLevel.Trace:
            case VelopackLogLevel.Debug:
                Logger.Debug(message, exception);
                break;
            case VelopackLogLevel.Information:
                Logger.Info(message, exception);
                break;
            case VelopackLogLevel.Warning:
                Logger.Warn(message, exception);
                break;
            case VelopackLogLevel.Error:
                Logger.Error(message, exception);
                break;
            // Any level not listed above is logged as fatal.
            default:
                Logger.Fatal(message, exception);
                break;
        }
    }
}
