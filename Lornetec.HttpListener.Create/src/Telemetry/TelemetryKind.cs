namespace Lornetec.HttpListener.Create.Telemetry;

// The kind of value one telemetry property carries.
public enum TelemetryKind
{
    /// <summary>
    /// Choice is 0, the default when a property's kind is unset.
    /// </summary>
    Choice,
    Count,
    Bucket,
    Duration,
    Flag,
    Version,
    Pseudonym,
    Code,
}
