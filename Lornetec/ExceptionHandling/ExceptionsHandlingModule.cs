/*
 * Registers the exceptions processor as a singleton under its own type.
 */
using Lornetec.Ioc;

namespace Lornetec.ExceptionHandling;

public sealed class ExceptionsHandlingModule : BaseIocModule
{
    public override void Register(IocContainer container)
    {
        container.RegisterSingleton<ExceptionsProcessor, ExceptionsProcessor>();
    }
}
