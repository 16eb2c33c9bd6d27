using System;

using OblaRo.Collections;

namespace OblaRo;

/// <summary>
/// Specifies registration information for a service type, including instance scope and implemented interfaces.
/// </summary>
/// <param name="instanceScope">The instance scope for the service. Determines whether a new instance is created for each dependency or a single
/// instance is shared.</param>
/// <param name="aliases">An array of interface types that the service type implements. These types are used for dependency injection
/// registration.</param>
[AttributeUsage(AttributeTargets.Class)]
public sealed class ServiceRegistrationAttribute(
	ServiceInstanceScope instanceScope = ServiceInstanceScope.InstancePerDependency,
	params Type[] aliases) : Attribute, IServiceRegistrationInfo
{
	/// <summary>
	/// Gets the collection of interface types that the associated service supports.
	/// </summary>
	public IReadOnlyArray<Type> Aliases { get; } = aliases.ToReadOnly();

	/// <summary>
	/// Gets the instance scope configuration for the service registration.
	/// </summary>
	public ServiceInstanceScope InstanceScope { get; } = instanceScope;
}
