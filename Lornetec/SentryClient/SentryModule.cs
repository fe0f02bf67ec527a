using System.Configuration;
using Lornetec.Ioc;
using Sentry;

namespace Lornetec.SentryClient;

/// <summary>
/// Starts Sentry with the DSN of the appSetting "SentryDsn"; without one Sentry stays off. The
/// SDK is flushed and closed when the host disposes what it registered.
/// </summary>
public sealed class SentryModule : BaseIocModule
{
    public override void Register(IocContainer container)
    {
        string? dsn = ConfigurationManager.AppSettings["SentryDsn"];
        if (string.IsNullOrWhiteSpace(dsn) || SentrySdk.IsEnabled)
        {
            return;
        }

        IocContainerLifecycleManager.RegisterForDisposal(SentrySdk.Init(dsn));
    }
}
