using System;

namespace OblaRo;

/// <summary>
/// Provides a base implementation for serializable types that support cloning and equivalence comparison.
/// </summary>
/// <remarks>Serializable{TSelf} is intended to be used as a base class for types that need custom serialization
/// logic and cloning.</remarks>
/// <typeparam name="TSelf">The type that inherits from Serializable and implements cloning and equivalence comparison. Must be a reference
/// type.</typeparam>
public abstract class Serializable<TSelf> : ISerializable, IEquivalence, ICanClone<TSelf>, ICanClone
	where TSelf : Serializable<TSelf>, new()
{
	private readonly OblaRo.Data.IDataFieldProvider _fieldProvider;

	/// <summary>
	/// Initializes a new instance of the Serializable class, preparing it for serialization and cloning operations.
	/// </summary>
	protected Serializable()
	{
		// Runs in the base constructor, before derived constructors have run, so
		// FillSerializableFields must not depend on derived field initialisers.
		_fieldProvider = OblaRo.Data.DataFieldProvider.Create(GetType(), OblaRo.Data.DataObjectType.Unknown, FillSerializableFields);
	}

	/// <summary>
	/// Creates a new instance of the specified type and applies the provided setup action to configure the clone.
	/// </summary>
	/// <param name="setup">An action that configures the cloned instance before it is returned.</param>
	/// <param name="deepCopy">A value indicating whether the created instance should include a deep copy of the original instance. If <see
	/// langword="true"/>, a deep copy is made; otherwise, a shallow copy is used.</param>
	/// <returns>The configured cloned instance of type <typeparamref name="TSelf"/>.</returns>
	protected virtual TSelf CloneWith(Action<TSelf> setup, bool deepCopy = false)
	{
		// The clone is fully copied before setup runs, so setup overrides copied values rather
		// than being overwritten by them.
		var clone = Clone(deepCopy);
		setup(clone);
		return clone;
	}

	/// <summary>
	/// Copies the properties of the current object to the specified destination object.
	/// </summary>
	/// <remarks>This method is intended to be overridden in derived types to perform serialization at the end of 
	/// resolution to a concrete type. </remarks>
	/// <param name="destination">The object whose properties will be set to match this instance. Must not be null.</param>
	/// <param name="deepCopy">If <see langword="true"/>, performs a deep copy of all properties; otherwise, performs a shallow
	/// copy.</param>
	protected virtual void CopyTo(TSelf destination, bool deepCopy = false)
	{
		// Copies only the fields the provider registered; state left out of FillSerializableFields
		// is not copied.
		_fieldProvider.CopyValues(this, destination, deepCopy);
	}

	/// <summary>
	/// Serializes the fields of the current object into a format suitable for persistence or transport.
	/// </summary>
	/// <remarks>Override this method in a derived class to control how its fields are serialized. This is typically
	/// used when implementing custom serialization logic for file storage, network communication, or
	/// messaging.</remarks>
	protected virtual void FillSerializableFields(OblaRo.Data.IDataFields fields)
	{
		// Default implementation does nothing, but can be overridden in derived classes to provide custom serialization logic.
	}

	/// <summary>
	/// Creates a new instance of the specified type that is equal to this instance, but does not share any mutable state.
	/// </summary>
	/// <returns>A new instance of type <typeparamref name="TSelf"/> that is equal to this instance and does not reference the
	/// same underlying objects.</returns>
	public virtual TSelf CloneEmpty() => new();

	/// <summary>
	/// Creates a copy of the serializable instance.
	/// </summary>
	/// <param name="deepCopy">true to perform a deep copy, which duplicates all nested objects and their contents; false to perform a
	/// shallow copy, which duplicates only the top-level object and references to nested objects.</param>
	/// <returns>A new instance of type <typeparamref name="TSelf"/> that is a copy of this instance.</returns>
	public TSelf Clone(bool deepCopy = false)
	{
		// Overridable so derived types can check or customise the instance before the copy is
		// made.
		var clone = CloneEmpty();
		// The copy is made by this instance's provider, so the destination must accept every field
		// this type registers.
		CopyTo(clone, deepCopy);
		return clone;
	}

	/// <summary>
	/// Creates a copy of the current object according to ICanClone, optionally creating a deep copy based on the object type.
	/// </summary>
	/// <param name="deepCopy">true to perform a deep copy of the object; otherwise, false to perform a shallow copy.</param>
	/// <returns>An object that is a copy of this instance. The actual type and depth of the copy depend on the implementation and the
	/// value of deepCopy.</returns>
	object ICanClone.Clone(bool deepCopy)
	{
		// Returns the typed clone boxed as object for non-generic callers.
		return Clone(deepCopy);
	}

	/// <summary>
	/// Determines whether the specified object is equivalent to the current instance.
	/// </summary>
	/// <param name="other">The object to compare with the current instance. Can be null.</param>
	/// <returns>true if the specified object is equivalent to the current instance; otherwise, false.</returns>
	public bool IsEquivalent(object? other)
	{
		// Uses a default tolerance of 0.00001 for floating-point fields.
		return IsEquivalent(other, OblaRo.Tolerance.Offset(0.00001f));
	}

	/// <summary>
	/// Determines whether the specified object is equivalent to the serializable instance.
	/// </summary>
	/// <remarks>If the other object is of a compatible serializable type, all serializable fields are checked for
	/// value equality. Custom logic can be added in derived types by overriding this method.</remarks>
	/// <param name="other">The object to compare with the current instance. The comparison is compatible only if the other object is of the
	/// same serializable type.</param>
	/// <param name="tolerance">The maximum allowed difference between floating-point values for them to be considered equal. If not specified,
	/// defaults to 1e-5.</param>
	/// <returns>true if the specified object has the same serialized values as this instance; otherwise, false.</returns>
	public virtual bool IsEquivalent(object? other, OblaRo.Tolerance tolerance)
	{
		// Matches TSelf and its subclasses; other types, including null, are never equivalent.
		if (other is not TSelf otherTyped)
		{
			return false;
		}

		return _fieldProvider.AreValuesEquivalent(this, otherTyped, tolerance);
	}

	OblaRo.Data.DataObjectType ISerializable.Type => _fieldProvider.SerializingType;

	string ISerializable.SubType => _fieldProvider.SerializingSubType;

	OblaRo.Collections.IReadOnlyArray<OblaRo.Data.DataField> ISerializable.DataFields => _fieldProvider.Fields;
}
