/*
 * Builds the module list a host starts with. Four base modules are always included; AppInsights,
 * Sentry and licensing follow, in that order, when their option is on.
 */
using System.Collections.Generic;
using Lornetec.AppInsights;
using Lornetec.Config;
using Lornetec.ExceptionHandling;
using Lornetec.Ioc;
using Lornetec.Licensing.Activation;
using Lornetec.Monitoring;
using Lornetec.SentryClient;

namespace Lornetec.AppHost
{
    public static class DefaultModules
    {
        public static BaseIocModule[] For(AppHostOptions options)
        {
            List<BaseIocModule> result = new()
            {
                new ConfigLoaderModule(),
                new TrackingModule(),
                new ExceptionsHandlingModule(),
                new Registration.IocRegistrationModule()
            };

            if (options.UseTelemetry)
                result.Add(new AppInsightsModule());

            if (options.UseSentry)
                result.Add(new SentryModule());

            if (options.UseLicensing)
                result.Add(new DesktopLicensingModule());

            // With every option off, the array holds just the four base modules.
            return result.ToArray();
        }
    }

    /// <summary>
    /// Register adds nothing. All this module contributes is its Dependencies list, which holds a
    /// LicenseActivationModule created for each instance.
    /// </summary>
    public sealed class DesktopLicensingModule : BaseIocModule
    {
        public DesktopLicensingModule() =>
            dependencies = [new LicenseActivationModule()];

        public override IReadOnlyCollection<BaseIocModule> Dependencies => dependencies;

        public override void Register(IocContainer container)
        {
        }

        private readonly IReadOnlyCollection<BaseIocModule> dependencies;
    }
}
