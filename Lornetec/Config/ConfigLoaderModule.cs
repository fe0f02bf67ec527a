using Lornetec.Ioc;

namespace Lornetec.Config;

/// <summary>
/// The host's configuration. Settings are read from the application's configuration file through
/// ConfigurationManager where they are needed, so this module registers nothing of its own.
/// </summary>
public sealed class ConfigLoaderModule : BaseIocModule
{
    public override void Register(IocContainer container)
    {
    }
}
