namespace Lornetec.Ipc.NamedPipe;

/// <summary>
/// Told what the pipe server received and what failed, e.g. for telemetry.
/// </summary>
public interface IPipeServerObserver
{
    void OnMessageReceived(string message);

    void OnError(Exception exception);
}
