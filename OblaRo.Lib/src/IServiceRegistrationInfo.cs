using OblaRo.Collections;

namespace OblaRo;

/// <summary>
/// How a service type is registered: the scope of its instances and the types it is resolved as.
/// </summary>
public interface IServiceRegistrationInfo
{
    IReadOnlyArray<Type> Aliases { get; }

    ServiceInstanceScope InstanceScope { get; }
}
