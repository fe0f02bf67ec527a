/*
 * Carries a handed-over exception and the level to log it at.
 */
namespace Lornetec.ExceptionHandling;

public sealed class ExceptionHandlingEventArgs(Exception exception, LogLevel logLevel) : EventArgs
{
    public Exception Exception { get; } = exception;
    public LogLevel LogLevel { get; } = logLevel;
}
