/*
 * Sends one message as UTF-8 bytes to this session's pipe, waiting up to ten seconds for a server
 * instance.
 */
using System.IO.Pipes;
using System.Text;

namespace Lornetec.Ipc.NamedPipe;

/// <summary>
/// Pushes one message to the session's pipe server.
/// </summary>
public sealed class NamedPipeClient(SessionPipeNameProvider pipeNameProvider, INamedPipeConfig config)
{
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(10);

    public void PushMessage(string message)
    {
        using var pipe = new NamedPipeClientStream(".", pipeNameProvider.PipeName, PipeDirection.Out);
        // Throws TimeoutException when no server instance becomes free in time.
        pipe.Connect(ConnectTimeout);
        byte[] bytes = Encoding.UTF8.GetBytes(message);
        pipe.Write(bytes, 0, bytes.Length);
        pipe.Flush();
    }
}
