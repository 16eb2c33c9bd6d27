// Stand-in for Autofac.Extras.MvvmCross (not served by the package registry): MvvmCross's IoC handed to an Autofac container.
using System.Collections.Concurrent;
using Autofac.Builder;
using Autofac.Core;
using MvvmCross.IoC;

namespace Autofac.Extras.MvvmCross;

/// <summary>
/// An Autofac container takes no registrations once built, and MvvmCross registers its services
/// (navigation, views, app start) after the app's container is built, while the app's own
/// services take them in their constructors. So the app's registrations are carried into a new
/// container, beside a source that serves the singletons registered here later. A service is
/// looked up in that source when first resolved, so it must be registered before that.
/// </summary>
public class AutofacMvxIocProvider : IMvxIoCProvider
{
    private readonly ConcurrentDictionary<Type, object> _singletons = new();
    private readonly IContainer _container;

    public AutofacMvxIocProvider(IContainer container)
    {
        var builder = new ContainerBuilder();
        foreach (var registration in container.ComponentRegistry.Registrations
                     .Where(r => !r.Services.Contains(new TypedService(typeof(ILifetimeScope)))))
        {
            builder.ComponentRegistryBuilder.Register(registration);
        }

        // Every container has the sources for Lazy, Func, collections and so on; only the app's own are carried.
        using (var empty = new ContainerBuilder().Build())
        {
            var builtIn = empty.ComponentRegistry.Sources.Select(s => s.ToString()).ToList();
            foreach (var source in container.ComponentRegistry.Sources.Where(s => !builtIn.Contains(s.ToString())))
                builder.RegisterSource(source);
        }

        builder.RegisterSource(new SingletonSource(_singletons));
        _container = builder.Build();
    }

    public T Resolve<T>() => (T)Resolve(typeof(T));

    public object Resolve(Type type) => _container.Resolve(type);

    public bool CanResolve(Type type) => _container.IsRegistered(type);

    public object Create(Type type)
    {
        if (_container.IsRegistered(type))
            return _container.Resolve(type);

        // The constructor with the most parameters that the container can all supply.
        var constructor = type.GetConstructors()
            .OrderByDescending(c => c.GetParameters().Length)
            .FirstOrDefault(c => c.GetParameters().All(p => _container.IsRegistered(p.ParameterType)))
            ?? throw new DependencyResolutionException($"{type.FullName} is not registered and has no constructor the container can supply.");
        return constructor.Invoke(constructor.GetParameters().Select(p => _container.Resolve(p.ParameterType)).ToArray());
    }

    public void RegisterSingleton<TInterface>(TInterface instance) where TInterface : class
    {
        _singletons[typeof(TInterface)] = instance;
    }

    private sealed class SingletonSource : IRegistrationSource
    {
        private readonly ConcurrentDictionary<Type, object> _singletons;

        public SingletonSource(ConcurrentDictionary<Type, object> singletons)
        {
            _singletons = singletons;
        }

        public bool IsAdapterForIndividualComponents => false;

        public IEnumerable<IComponentRegistration> RegistrationsFor(Service service, Func<Service, IEnumerable<ServiceRegistration>> registrationAccessor)
        {
            if (service is TypedService typed && _singletons.ContainsKey(typed.ServiceType))
            {
                yield return RegistrationBuilder.ForDelegate(typed.ServiceType, (context, parameters) => _singletons[typed.ServiceType])
                    .As(service)
                    .ExternallyOwned()
                    .CreateRegistration();
            }
        }
    }
}
