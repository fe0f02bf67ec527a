using System.Diagnostics;

namespace Lornetec.HttpListener.Create.Telemetry;

/// <summary>
/// Elapsed time for a duration property. `Start`/`Elapsed` off the
/// monotonic clock, so a wall-clock step never shows as a slow job.
/// </summary>
public readonly struct TelemetryTimer
{
    /// <summary>
    /// Raw Stopwatch ticks, not TimeSpan ticks; only Stopwatch.GetElapsedTime reads them.
    /// default(TelemetryTimer) counts from timestamp zero.
    /// </summary>
    private readonly long _started;

    private TelemetryTimer(long started)
    {
        _started = started;
    }

    /// <summary>Start timing now, on the monotonic clock.</summary>
    public static TelemetryTimer Start() => new(Stopwatch.GetTimestamp());

    /// <summary>Time since <see cref="Start" />.</summary>
    public TimeSpan Elapsed => Stopwatch.GetElapsedTime(_started);
}
