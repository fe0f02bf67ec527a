namespace Lornetec.Ipc.NamedPipe;

/// <summary>
/// Names shared by the copies of one product: the pipe (made per session by
/// SessionPipeNameProvider) and the event the server sets once it listens.
/// </summary>
public interface INamedPipeConfig
{
    string PipeName { get; }

    /// <summary>
    /// Empty when the server signals no event.
    /// </summary>
    string ServerReadyEventName { get; }
}
