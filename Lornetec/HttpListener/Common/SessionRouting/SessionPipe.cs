namespace Lornetec.HttpListener.Common.SessionRouting;

/// <summary>
/// The named pipe a listener serves its own Windows session on, when a session-routing service
/// owns the TCP port and forwards each caller to the pipe of the caller's session.
/// </summary>
public static class SessionPipe
{
    /// <summary>This process's Windows session.</summary>
    public static uint CurrentSession => (uint)System.Diagnostics.Process.GetCurrentProcess().SessionId;

    /// <summary>The pipe for <paramref name="port"/> in <paramref name="session"/>, the same name the router opens.</summary>
    public static string Name(int port, uint session) => $"lornetec-listener-{port}-session-{session}";
}
