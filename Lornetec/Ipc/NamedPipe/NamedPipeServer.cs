using System.IO.Pipes;
using System.Text;
using log4net;

namespace Lornetec.Ipc.NamedPipe;

/// <summary>
/// Listens on the session's pipe on a background task; each connection carries one UTF-8 message,
/// which is handed to the handler.
/// </summary>
public sealed class NamedPipeServer(
    IIpcMessageHandler handler,
    SessionPipeNameProvider pipeNameProvider,
    INamedPipeConfig config,
    IPipeServerObserver? observer)
{
    private static readonly ILog Log = LogManager.GetLogger(typeof(NamedPipeServer));

    /// <summary>The ready event, held so it stays named while the server runs.</summary>
    private EventWaitHandle? _ready;

    /// <summary>
    /// Returns once the first pipe instance exists and the ready event is set.
    /// </summary>
    public void Run()
    {
        var first = Listen();
        if (!string.IsNullOrEmpty(config.ServerReadyEventName))
        {
            // Kept open for the server's lifetime, so clients can still open the event.
            _ready = new EventWaitHandle(false, EventResetMode.ManualReset, config.ServerReadyEventName);
            _ready.Set();
        }

        _ = Task.Run(() => ServeAsync(first));
    }

    private NamedPipeServerStream Listen() =>
        new(pipeNameProvider.PipeName, PipeDirection.In, NamedPipeServerStream.MaxAllowedServerInstances,
            PipeTransmissionMode.Byte, PipeOptions.Asynchronous);

    private async Task ServeAsync(NamedPipeServerStream pipe)
    {
        while (true)
        {
            string message = "";
            NamedPipeServerStream? next = null;
            try
            {
                await using (pipe)
                {
                    await pipe.WaitForConnectionAsync().ConfigureAwait(false);
                    // The next instance exists before this one closes, so the pipe never
                    // vanishes and later senders are not refused.
                    next = Listen();
                    using var reader = new StreamReader(pipe, Encoding.UTF8);
                    message = await reader.ReadToEndAsync().ConfigureAwait(false);
                }
            }
            catch (Exception e)
            {
                Log.Error("[IPC] Pipe server failed to receive a message", e);
                observer?.OnError(e);
            }

            pipe = next ?? Listen();
            if (message.Length == 0)
            {
                continue;
            }

            observer?.OnMessageReceived(message);
            try
            {
                await handler.HandleMessage(message).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                Log.Error("[IPC] Failed to handle message: " + message, e);
                observer?.OnError(e);
            }
        }
    }
}
