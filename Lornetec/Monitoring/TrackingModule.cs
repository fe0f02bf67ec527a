using Lornetec.Ioc;

namespace Lornetec.Monitoring;

/// <summary>
/// The host's usage tracking. Operations are tracked through TrackInsightsPubSub, which needs no
/// registration, so this module registers nothing of its own.
/// </summary>
public sealed class TrackingModule : BaseIocModule
{
    public override void Register(IocContainer container)
    {
    }
}
