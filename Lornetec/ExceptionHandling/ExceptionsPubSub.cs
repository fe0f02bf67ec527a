namespace Lornetec.ExceptionHandling;

/// <summary>
/// Where code anywhere in the process hands an exception over for handling; the host subscribes
/// the processor. An access violation goes to its own event.
/// </summary>
public sealed class ExceptionsPubSub
{
    public static ExceptionsPubSub Instance { get; } = new();

    public event EventHandler<ExceptionHandlingEventArgs>? HandlingRequested;
    public event EventHandler<ExceptionHandlingEventArgs>? HandlingAccessViolationRequested;

    public void RequestHandling(Exception exception, LogLevel logLevel = LogLevel.Error)
    {
        var args = new ExceptionHandlingEventArgs(exception, logLevel);
        if (exception is AccessViolationException)
        {
            HandlingAccessViolationRequested?.Invoke(this, args);
        }
        else
        {
            HandlingRequested?.Invoke(this, args);
        }
    }
}
