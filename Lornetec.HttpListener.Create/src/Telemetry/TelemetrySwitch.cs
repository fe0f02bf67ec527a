namespace Lornetec.HttpListener.Create.Telemetry;

// Which telemetry a switch turns on or off.
public enum TelemetrySwitch
{
    /// <summary>
    /// Usage and errors switch separately; turning one off leaves the other.
    /// </summary>
    Usage,
    Errors,
}
