/*
 * Registers the host's own services as singletons: AppHostDispatcherWrapper for IDispatcherWrapper
 * and SystemInfoProvider for ISystemInfoProvider. DefaultModules.For always includes this module.
 */
using Lornetec.AppHost;
using Lornetec.ExceptionHandling;
using Lornetec.Ioc;
using Lornetec.Utilities.NetFramework.Windows;
using SystemInfo;

namespace Registration
{
    internal sealed class IocRegistrationModule : BaseIocModule
    {
        public override void Register(IocContainer container)
        {
            container.RegisterSingleton<IDispatcherWrapper, AppHostDispatcherWrapper>();
            container.RegisterSingleton<ISystemInfoProvider, SystemInfoProvider>();
        }
    }
}
