namespace OblaRo;

/// <summary>
/// How the container creates the instances of a registered service.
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
    SingleInstance
}
