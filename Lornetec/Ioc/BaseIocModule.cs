namespace Lornetec.Ioc;

/// <summary>
/// A unit of registrations. IocContainer.Load registers a module's dependencies before the module
/// itself, and each module type once.
/// </summary>
public abstract class BaseIocModule
{
    public virtual IReadOnlyCollection<BaseIocModule> Dependencies => Array.Empty<BaseIocModule>();

    public abstract void Register(IocContainer container);
}
