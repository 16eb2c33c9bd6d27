using Autofac;

namespace OblaRo.Collections;

/// <summary>
/// The purpose of this class is to avoid manual linking of dependency injection properties.
/// The instanced collection can now manage its own manual linking.
/// </summary>
[ServiceRegistration(ServiceInstanceScope.SingleInstance, new[] { typeof(IViewBoundCollectionFactory) })]
public class ViewBoundCollectionFactory: IViewBoundCollectionFactory
{
    public ViewBoundCollectionFactory(ILifetimeScope scope)
    {
        _scope = scope;
    }

    /// <inheritdoc />
    public IViewBoundCollection<T> Create<T>()
    {
        // Resolves from the scope given to the constructor, so each collection gets its
        // dependencies from the container; lifetime follows that registration.
        return _scope.Resolve<IViewBoundCollection<T>>();
    }

    private readonly ILifetimeScope _scope;
}
