/*
 * Checks that loading modules into IocContainer pulls in their declared dependencies, registers a
 * module type only once, and returns a single shared instance for singleton registrations.
 */
using Autofac;
using Lornetec.ExceptionHandling;
using Lornetec.Ioc;

namespace Lornetec.AppHost.Tests;

public class HostIocTests
{
    private sealed class FixedSystemInfo : ISystemInfoProvider
    {
        public string ExtendedSystemInformation => "test";
    }

    private sealed class HostModule : BaseIocModule
    {
        /// <summary>
        /// This counter is static, so it counts Register calls for the type as a whole. Loading two
        /// HostModule instances must still leave it at 1.
        /// </summary>
        public static int Registrations;

        // The exceptions module comes in as a dependency, before this one.
        public override IReadOnlyCollection<BaseIocModule> Dependencies => [new ExceptionsHandlingModule()];

        public override void Register(IocContainer container)
        {
            Registrations++;
            container.RegisterSingleton<ISystemInfoProvider>(() => new FixedSystemInfo());
        }
    }

    [Fact]
    public void The_container_resolves_what_its_modules_registered_as_singletons()
    {
        using var container = new IocContainer();
        container.Load(new HostModule(), new HostModule());
        container.Start();

        Assert.Equal(1, HostModule.Registrations);
        Assert.IsType<FixedSystemInfo>(container.Get<ISystemInfoProvider>());
        // ExceptionsProcessor comes from the dependency module, and two Get calls return the very
        // same object.
        Assert.Same(container.Get<ExceptionsProcessor>(), container.Get<ExceptionsProcessor>());
        // A type nobody registered does not resolve through the scope.
        Assert.False(container.Scope.TryResolve(out IIocMissing? _));
    }

    private interface IIocMissing;
}
