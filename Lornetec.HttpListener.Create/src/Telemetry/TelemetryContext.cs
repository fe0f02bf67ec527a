namespace Lornetec.HttpListener.Create.Telemetry;

/// <summary>
/// The host's current context for telemetry: what every send carries, and the secret it is
/// sanitised with.
/// </summary>
public sealed record TelemetryContext(string Channel, string Version, string FirmId,
    int Connections, byte[] Secret);
