using Lornetec.Identity;
using Lornetec.Ioc;
using WellaNor.App.Ipc;
using Lornetec.Ipc.NamedPipe;

namespace WellaNor.App
{
    /// <summary>Registers Create's own services with the IoC container.</summary>
    public class CreateModule : BaseIocModule
    {
        public override void Register(IocContainer container)
        {
            container.RegisterSingleton<INamedPipeConfig, CreatePipeConfig>();
            container.RegisterSingleton<IIpcMessageHandler, LaunchMessageHandler>();
            container.RegisterSingleton<IPipeServerObserver, PipeTelemetry>();
            // Registered against itself so every consumer shares the one instance that holds the
            // tray.
            container.RegisterSingleton<CreateShell, CreateShell>();
            // One sign-in for the whole of Create.
            container.RegisterSingleton<IAuthCoordinator>(() => new AuthCoordinator(CreateEntraApp.Profile()));
        }
    }
}
