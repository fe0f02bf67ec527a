namespace Lornetec.Ipc.NamedPipe;

/// <summary>
/// Handles a message that another copy of the application pushed.
/// </summary>
public interface IIpcMessageHandler
{
    Task HandleMessage(string message);
}
