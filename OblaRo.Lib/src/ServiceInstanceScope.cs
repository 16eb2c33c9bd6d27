namespace OblaRo;

/// <summary>
/// How the container creates the instances of a registered service. The registration code knows
/// two lifetimes (<see cref="ServiceRegistrationExtensions"/>); the other names that the
/// registrations use stand for one of them.
/// </summary>
public enum ServiceInstanceScope
{
    /// <summary>
    /// A new instance for every dependency that asks for one.
    /// </summary>
    InstancePerDependency = 0,

    /// <summary>
    /// One instance, shared for the container's lifetime.
    /// </summary>
    SingleInstance = 1,

    /// <summary>
    /// A view model whose dockable view is reused when one is already shown (see the WPF
    /// ViewPresenter); created per dependency.
    /// </summary>
    View = 2,

    Singleton = SingleInstance,
    SingletonInstance = SingleInstance,
    Single = SingleInstance,
    Shared = SingleInstance,
    Global = SingleInstance,
    Application = SingleInstance,
    SingleContainerScope = SingleInstance,

    Transient = InstancePerDependency,
    TransientThread = InstancePerDependency,
    PerDependency = InstancePerDependency,
    Dependency = InstancePerDependency,
    DependencyInstance = InstancePerDependency,
    Dependent = InstancePerDependency,
    None = InstancePerDependency,
    Pooled = InstancePerDependency,
    PerchedInstance = InstancePerDependency,
    PerScope = InstancePerDependency,
    Context = InstancePerDependency,
    MediaContext = InstancePerDependency,
    Composition = InstancePerDependency,
    AutoActivate = InstancePerDependency,
}
