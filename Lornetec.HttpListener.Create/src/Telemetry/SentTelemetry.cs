namespace Lornetec.HttpListener.Create.Telemetry;

/// <summary>
/// One event as the sink saw it, properties already reduced by
/// <see cref="TelemetrySanitiser"/> - what crossed the trust boundary,
/// nothing else.
/// </summary>
public sealed record SentTelemetry(
    string Name, DateTimeOffset At, IReadOnlyDictionary<string, string> Properties);
