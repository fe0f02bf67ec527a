using Autofac;
using Autofac.Features.ResolveAnything;

namespace Lornetec.Ioc;

/// <summary>
/// Autofac underneath: modules register into the builder, Start builds the container, and Get
/// resolves from it. A concrete class nobody registered resolves as a single shared instance.
/// </summary>
public sealed class IocContainer : IDisposable
{
    private readonly ContainerBuilder _builder;
    private readonly HashSet<Type> _loaded = new();
    private IContainer? _container;

    public IocContainer() : this(new ContainerBuilder())
    {
    }

    /// <summary>
    /// Registers into the caller's builder; the caller may build it itself instead of calling Start.
    /// </summary>
    public IocContainer(ContainerBuilder builder)
    {
        _builder = builder;
    }

    public ILifetimeScope Scope =>
        _container ?? throw new InvalidOperationException("The container has not been started.");

    public void Load(params BaseIocModule[] modules)
    {
        foreach (BaseIocModule module in modules)
        {
            // Dependencies first, so a module may rely on what they register; a module type
            // reached twice registers once.
            if (!_loaded.Add(module.GetType()))
            {
                continue;
            }

            Load(module.Dependencies.ToArray());
            module.Register(this);
        }
    }

    public void Start()
    {
        if (_container != null)
        {
            throw new InvalidOperationException("The container has already been started.");
        }

        _builder.RegisterSource(new AnyConcreteTypeNotAlreadyRegisteredSource().WithRegistrationsAs(r => r.SingleInstance()));
        _container = _builder.Build();
    }

    public T Get<T>() where T : notnull => Scope.Resolve<T>();

    public void RegisterSingleton<TService, TImplementation>()
        where TService : notnull
        where TImplementation : notnull, TService
    {
        _builder.RegisterType<TImplementation>().As<TService>().SingleInstance();
    }

    public void RegisterSingleton<TService>(Func<TService> create) where TService : class
    {
        _builder.Register(_ => create()).As<TService>().SingleInstance();
    }

    public void Dispose() => _container?.Dispose();
}
