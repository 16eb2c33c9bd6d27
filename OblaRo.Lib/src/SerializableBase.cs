using System;

using OblaRo.Collections;
using OblaRo.Data;

namespace OblaRo;

/// <summary>
/// Provides a base class for implementing serializable entities with explicit cloning and comparison provider.
/// </summary>
/// <remarks>Derived classes should implement serialization logic independently, such as by providing the fields
/// to serialize to the database. They are typically used by serialization frameworks to support consistent handling of
/// data objects, including cloning and equivalence checks.</remarks>
/// <typeparam name="TSelf">The type of the derived serializable entity.</typeparam>
public abstract class SerializableBase<TSelf> : ConstructibleBase<TSelf>, ISerializable
	where TSelf : SerializableBase<TSelf>
{
	/// <summary>
	/// Built once per instance from the runtime type, so subclasses share this provider and their
	/// fields come from FillSerializableFields overrides.
	/// </summary>
	private readonly IDataFieldProvider _fieldProvider;

	/// <summary>
	/// Initializes a new instance of the SerializableBase class for the specified serialization type.
	/// </summary>
	/// <param name="serializingType">The data object type used to control how serialization occurs.</param>
	protected SerializableBase(DataObjectType serializingType)
	{
		// A virtual callback passed from a base constructor: an override runs before the derived
		// constructor body, so it must not rely on derived constructor state.
		_fieldProvider = DataFieldProvider.Create(GetType(), serializingType, FillSerializableFields);
	}

	/// <summary>
	/// Copies all data fields to another instance.
	/// </summary>
	/// <remarks>This method is intended to be overridden in derived types to perform serialization at the end of 
	/// resolution to a concrete type. </remarks>
	/// <param name="destination">The destination object to copy field values to.</param>
	/// <param name="deepCopy">If true, performs a deep copy of the field values.</param>
	public override void CopyTo(TSelf destination, bool deepCopy = false)
	{
		// Copies only registered fields; the depth of each copy follows deepCopy.
		_fieldProvider.CopyValues(this, destination, deepCopy);
	}

	/// <summary>
	/// Compares all data fields with another instance of the same type.
	/// </summary>
	public override bool IsEquivalent(object? other, Tolerance tolerance)
	{
		return other is TSelf otherTyped && _fieldProvider.AreValuesEquivalent(this, otherTyped, tolerance);
	}

	/// <summary>
	/// Populates the provided data fields collection with the object's values.
	/// </summary>
	/// <param name="fields">The data fields collection to populate. Cannot be null.</param>
	protected virtual void FillSerializableFields(IDataFields fields)
	{
		// Default implementation does nothing, but can be overridden in derived classes to provide custom serialization logic.
	}

	/// <summary>
	/// Gets the data object type associated with this instance.
	/// </summary>
	DataObjectType ISerializable.Type => _fieldProvider.SerializingType;

	/// <summary>
	/// Gets the data object type sub-classification associated with this instance.
	/// </summary>
	string ISerializable.SubType => _fieldProvider.SerializingSubType;

	/// <summary>
	/// Gets the array of data fields for this instance.
	/// </summary>
	public IReadOnlyArray<DataField> DataFields => _fieldProvider.Fields;
}
