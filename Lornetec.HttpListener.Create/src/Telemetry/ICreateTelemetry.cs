using System;
using System.Collections.Generic;

namespace Lornetec.HttpListener.Create.Telemetry;

// Usage and error telemetry for the copy, from the host and from the pane.
public interface ICreateTelemetry
{
    void Track(TelemetryEvent telemetryEvent);

    /// <summary>
    /// stage defaults to null and handled to false, so a bare call records an unhandled error with
    /// no stage.
    /// </summary>
    void Error(Exception exception, string area, string stage = null, bool handled = false);

    bool TrackFromPane(TelemetryEvent telemetryEvent);

    void TrackPaneError(string stage, string type, IReadOnlyList<string> components);

    IReadOnlyList<SentTelemetry> Recent { get; }

    event Action Sent;
}
