namespace Lornetec.ExceptionHandling;

/// <summary>
/// The level an exception is logged at when it is handled.
/// </summary>
public enum LogLevel
{
    Warn,
    Error,
    Fatal
}
