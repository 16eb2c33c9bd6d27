// Stand-in for Autofac.Extras.MvvmCross (not served by the package registry): MvvmCross's IoC handed to an Autofac container.
using Autofac.Core;
using MvvmCross.IoC;

namespace Autofac.Extras.MvvmCross;

/// <summary>
/// Resolves through the container. An Autofac container can't take registrations once built, so
/// each singleton registered later opens a child scope that holds it, and resolving goes through
/// the newest scope: components that take such a singleton must be registered per dependency,
/// as a single instance is built from the root container, which does not hold it.
/// </summary>
public class AutofacMvxIocProvider : IMvxIoCProvider
{
    private readonly object _sync = new();
    private ILifetimeScope _scope;

    public AutofacMvxIocProvider(ILifetimeScope container)
    {
        _scope = container;
    }

    public T Resolve<T>() => (T)Resolve(typeof(T));

    public object Resolve(Type type) => _scope.Resolve(type);

    public object Create(Type type)
    {
        var scope = _scope;
        if (scope.IsRegistered(type))
            return scope.Resolve(type);

        // The constructor with the most parameters that the container can all supply.
        var constructor = type.GetConstructors()
            .OrderByDescending(c => c.GetParameters().Length)
            .FirstOrDefault(c => c.GetParameters().All(p => scope.IsRegistered(p.ParameterType)))
            ?? throw new DependencyResolutionException($"{type.FullName} is not registered and has no constructor the container can supply.");
        return constructor.Invoke(constructor.GetParameters().Select(p => scope.Resolve(p.ParameterType)).ToArray());
    }

    public void RegisterSingleton<TInterface>(TInterface instance) where TInterface : class
    {
        lock (_sync)
            _scope = _scope.BeginLifetimeScope(b => b.RegisterInstance(instance).As<TInterface>().ExternallyOwned());
    }
}
