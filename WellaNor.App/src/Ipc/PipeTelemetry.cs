using log4net;
using Lornetec.HttpListener.Create.Launch;
using Lornetec.Ipc.NamedPipe;

namespace WellaNor.App.Ipc;

/// <summary>What the launch pipe sees: each link's target in the log, each failure to the error reports.</summary>
public sealed class PipeTelemetry : IPipeServerObserver
{
    private static readonly ILog Log = LogManager.GetLogger(typeof(PipeTelemetry));

    // Only the target is logged: a link's query can carry a matter's details.
    public void OnMessageReceived(string message) =>
        Log.Info($"Launch link from another copy: {LaunchRequest.Parse(message)}");

    public void OnError(Exception exception)
    {
        Log.Warn("The launch pipe failed", exception);
        AppTelemetry.Report(exception.From("ipc"));
    }
}
