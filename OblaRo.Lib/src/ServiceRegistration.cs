using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

using OblaRo.Collections;

namespace OblaRo;

/// <summary>
/// Represents registration information for a managed service, including its type, interface aliases, and instance
/// scope.
/// </summary>
/// <remarks>Use a predefined instance of this structure to make services available for injection and reflection.
/// All non-generic aliases must be assignable from a non-generic implementation type.
/// </remarks>
public readonly struct ServiceRegistration
{
	/// <summary>
	/// Initializes a new instance of the ServiceRegistration class with the specified type, aliases, and instance
	/// scope.
	/// </summary>
	/// <param name="type">The .NET type to be associated with the registration. Cannot be null.</param>
	/// <param name="aliases">An array of types that should be registered as aliases for the specified type. May be null or empty if no aliases are
	/// required.</param>
	/// <param name="instanceScope">Specifies the instance scope that determines how instances of the type are created and shared.</param>
	/// <exception cref="Exception">Thrown if any alias is not assignable from type.</exception>
	public ServiceRegistration(Type type, IReadOnlyArray<Type>? aliases, ServiceInstanceScope instanceScope)
	{
		// Required: ToString and Register both dereference Type with no null check.
		Type = type;
		// A null alias list becomes empty; with no aliases, Register calls As with an empty array.
		Aliases = aliases ?? ReadOnlyArray<Type>.Empty;
		InstanceScope = instanceScope;

		// Generic types and generic aliases are not validated here.
		var hasAliases = Aliases.Count > 0;
		// Open generic types are skipped because assignability between open generic definitions
		// cannot be checked this way.
		if (!type.IsGenericType && hasAliases)
		{
			// Checks every alias; the first one the type does not implement throws.
			foreach (var alias in Aliases)
			{
				// Stops a registration whose aliases the concrete type cannot satisfy from being
				// added.
				if (!alias.IsGenericType && !alias.IsAssignableFrom(type))
				{
					// Thrown during construction, so a scan with Find fails on the first bad
					// attribute.
					throw new Exception($"Service registration is not valid: " +
						$"'{type.Name}' does not implement '{alias.Name}'.");
				}
			}
		}
	}

	/// <summary>
	/// Returns the list of registrations found in this assembly.
	/// </summary>
	/// <param name="assembly">The assembly whose exported concrete classes are scanned.</param>
	/// <returns>The registrations found; empty if the assembly is null.</returns>
	public static IReadOnlyArray<ServiceRegistration> Find(Assembly assembly)
	{
		// A null assembly yields an empty result instead of throwing, so a list of assemblies may
		// contain nulls.
		if (assembly == null)
		{
			return ReadOnlyArray<ServiceRegistration>.Empty;
		}

		// Results follow the order of ExportedTypes, and Register adds them in that order.
		var list = new List<ServiceRegistration>();
		// Only public concrete classes are scanned; abstract and internal types are never
		// registered.
		foreach (var type in assembly.ExportedTypes.Where(t => t.IsClass && !t.IsAbstract))
		{
			// Types without the attribute are skipped quietly; an attribute with bad aliases
			// throws.
			if (TryGetRegistration(type, out ServiceRegistration sr))
			{
				list.Add(sr);
			}
		}

		// An assembly with no attributed types gives an empty array.
		return list.AsReadOnlyArray();
	}

	/// <summary>
	/// Returns true, along with an initialized registration struct, if the given type qualifies.
	/// Otherwise, returns false, and a default-constructed result is set.
	/// </summary>
	/// <param name="concreteType">The type to inspect for a registration attribute.</param>
	/// <param name="registration">The resulting registration.</param>
	/// <returns>true if the type carries registration information; otherwise, false.</returns>
	public static bool TryGetRegistration(Type concreteType, out ServiceRegistration registration)
	{
		// Every false return leaves the default struct, whose Type is null.
		registration = default;

		// A null type gives false instead of a reflection exception.
		if (concreteType == null)
		{
			return false;
		}

		// Only the attribute on the type itself is used; the lookup also follows inheritance, so a
		// subclass inherits its base's attribute.
		var sri = GetInfo(concreteType);
		// Types without the attribute are not services and are not registered.
		if (sri == null)
		{
			return false;
		}

		// May throw when an alias does not fit the type; the attribute itself does no checking.
		registration = new ServiceRegistration(concreteType, sri.Aliases, sri.InstanceScope);
		return true;
	}

	/// <summary>
	/// Returns the formatted string of this object.
	/// </summary>
	/// <returns>The type name, instance scope and aliases.</returns>
	public override string ToString()
	{
		// Joining a Type array uses Type.ToString, so aliases are shown by full name while
		// Type.Name is short.
		return $"{Type.Name} ({InstanceScope}) as: [{string.Join(",", Aliases)}]";
	}

	/// <summary>
	/// Also finds an attribute declared on a base class, so every attributed base carries its
	/// registration to concrete subclasses.
	/// </summary>
	private static IServiceRegistrationInfo? GetInfo(Type serviceType)
	{
		// Returns null when absent.
		return serviceType.GetCustomAttribute<ServiceRegistrationAttribute>();
	}

	/// <summary>
	/// Gets the concrete type used by the service locator.
	/// </summary>
	public Type Type { get; }

	/// <summary>
	/// Gets the interface types that this service supports.
	/// </summary>
	public IReadOnlyArray<Type> Aliases { get; }

	/// <summary>
	/// Gets the effective scope of this instance.
	/// </summary>
	public ServiceInstanceScope InstanceScope { get; }
}
