using log4net;
using Lornetec.Ipc.NamedPipe;

namespace WellaNor.App.Ipc;

/// <summary>A launch link forwarded by a second copy: opened by the tray, on the UI thread.</summary>
public sealed class LaunchMessageHandler(CreateShell shell) : IIpcMessageHandler
{
    private static readonly ILog Log = LogManager.GetLogger(typeof(LaunchMessageHandler));

    public Task HandleMessage(string message)
    {
        // The tray is set once start-up is done; a link that comes before it is dropped.
        if (shell.Tray is not { } tray || System.Windows.Application.Current is not { } application)
        {
            Log.Warn("A launch link came before the tray was ready; ignored");
            return Task.CompletedTask;
        }
        return application.Dispatcher.InvokeAsync(() => Program.OpenAskedFor(tray, message)).Task;
    }
}
