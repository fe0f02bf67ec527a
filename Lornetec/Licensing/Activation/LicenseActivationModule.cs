using Lornetec.Ioc;
using Lornetec.Licensing.Activation.Activator;
using Lornetec.Licensing.Activation.Server;
using Lornetec.Licensing.Store;
using Lornetec.Licensing.Validation;

namespace Lornetec.Licensing.Activation;

/// <summary>
/// The activator, its licence server client, the licence file and the daily check. The program
/// registers where its settings and licence file live (ILicenseActivationSettings,
/// IPersistentLicensePathProvider) and its product key reader.
/// </summary>
public sealed class LicenseActivationModule : BaseIocModule
{
    public override IReadOnlyCollection<BaseIocModule> Dependencies { get; } = [new LicenseValidationModule()];

    public override void Register(IocContainer container)
    {
        container.RegisterSingleton<LicenseActivator, LicenseActivator>();
        container.RegisterSingleton<ILicenseActivator>(() => container.Get<LicenseActivator>());
        container.RegisterSingleton<DailyLicenseCheck, DailyLicenseCheck>();
        container.RegisterSingleton<ILicenseEvents, LicenseEvents>();
        container.RegisterSingleton<ILicenseStore, FileLicenseStore>();
        container.RegisterSingleton<IHttpClientProvider, LicenseServerHttpClientProvider>();
        container.RegisterSingleton<ISystemFingerprintProvider, DesktopSystemFingerprintProvider>();
        container.RegisterSingleton<TimeProvider>(() => TimeProvider.System);
    }
}
