using System.Diagnostics;

namespace Lornetec.Ipc.NamedPipe;

/// <summary>
/// The pipe name for this Windows session, so copies in different sessions never talk to each other.
/// </summary>
public sealed class SessionPipeNameProvider(INamedPipeConfig config)
{
    public string PipeName { get; } = config.PipeName + "." + Process.GetCurrentProcess().SessionId;
}
