using System;
using System.Reflection;

using Autofac;

using OblaRo.Collections;

namespace OblaRo;

/// <summary>
/// Provides extension methods for registering services and assemblies with a ContainerBuilder using custom
/// registration metadata.
/// </summary>
public static class ServiceRegistrationExtensions
{
	/// <summary>
	/// Registers a service with the specified registration information in the given container builder.
	/// </summary>
	/// <param name="builder">The ContainerBuilder instance to which the service will be registered.</param>
	/// <param name="registration">The registration information that specifies the service type, aliases, and instance scope.</param>
	public static void Register(this ContainerBuilder builder, ServiceRegistration registration)
	{
		// Copied to an array because As takes a params array of service types.
		var aliases = registration.Aliases.ToArray();
		var type = registration.Type;
		// Every scope other than SingleInstance is registered as instance-per-dependency.
		var instanceScope = registration.InstanceScope;

		// Open generic definitions must go through RegisterGeneric; RegisterType would reject
		// them.
		if (type.IsGenericType)
		{
			// Any value other than SingleInstance means a new instance for each resolve.
			if (instanceScope != ServiceInstanceScope.SingleInstance)
			{
				// With no aliases, the type is registered as itself.
				builder.RegisterGeneric(type)
					.As(aliases.Length == 0 ? new[] { type } : aliases)
					.InstancePerDependency();
			}
			else
			{
				// One shared instance per closed generic type.
				builder.RegisterGeneric(type)
					.As(aliases)
					.SingleInstance();
			}
		}
		else
		{
			// Same scope mapping as the generic branch.
			if (instanceScope != ServiceInstanceScope.SingleInstance)
			{
				// With no aliases, the type is registered as itself.
				builder.RegisterType(type)
					.As(aliases.Length == 0 ? new[] { type } : aliases)
					.InstancePerDependency();
			}
			else
			{
				// The instance is shared for the container's lifetime.
				builder.RegisterType(type)
					.As(aliases)
					.SingleInstance();
			}
		}
	}

	/// <summary>
	/// Registers a collection of service registrations with the specified container builder.
	/// </summary>
	/// <remarks>Use this method to automate bulk registration of services during application startup. Each
	/// registration in the collection will be processed in order.</remarks>
	/// <param name="builder">The container builder used to configure and register services.</param>
	/// <param name="services">A collection of service registrations to add to the container. Cannot be null.</param>
	public static void Register(this ContainerBuilder builder, IReadOnlyArray<ServiceRegistration> services)
	{
		// Added in order; for a service type registered twice, the last registration wins by
		// default resolution order.
		foreach (var registration in services)
		{
			// Each registration is handed to the single-registration overload.
			builder.Register(registration);
		}
	}

	/// <summary>
	/// Registers all service registration types from the specified assemblies with the container builder.
	/// </summary>
	/// <remarks>Use this extension to automatically register all exported service types within the provided
	/// assemblies, streamlining dependency injection setup. Each assembly is scanned for types that qualify for
	/// registration; non-registration types are ignored.</remarks>
	/// <param name="builder">The ContainerBuilder instance to which the service types will be registered. Cannot be null.</param>
	/// <param name="assemblies">The collection of assemblies to scan for registration types. Cannot be null; each assembly is processed
	/// individually.</param>
	public static void Register(this ContainerBuilder builder, IReadOnlyArray<Assembly> assemblies)
	{
		// Assemblies are scanned in order, so a later assembly's registrations take precedence for
		// a shared alias.
		foreach (var assembly in assemblies)
		{
			// A null assembly adds nothing.
			builder.Register(ServiceRegistration.Find(assembly));
		}
	}
}
