using OblaRo.Data;

namespace OblaRo;

/// <summary>
/// Provides a base class for objects that support serialization and cloning, with type-safe support for
/// creating and copying instances.
/// </summary>
/// <remarks>SerializableObject is intended to be used as a base class for types that need custom serialization
/// logic and cloning.</remarks>
/// <typeparam name="TSelf">The type that inherits from SerializableObject and implements cloning and deep copy functionality. Must itself be
/// a reference type that inherits from this class and have a public parameterless constructor.</typeparam>
public abstract class SerializableObject<TSelf> : SerializableBase<TSelf>
	where TSelf : SerializableObject<TSelf>, new()
{
	/// <summary>
	/// Initializes a new instance of the SerializableObject class.
	/// </summary>
	/// <remarks>This constructor is intended for use by derived classes. It does not perform any serialization
	/// operations on its own.</remarks>
	protected SerializableObject(DataObjectType serializingType = DataObjectType.Unknown)
		: base(serializingType) { }

	/// <summary>
	/// Creates a new empty instance of the object.
	/// </summary>
	/// <returns>A new instance of an inheriting type <typeparamref name="TSelf"/></returns>
	public override TSelf CloneEmpty()
	{
		// new() builds a TSelf even when this instance is a type further derived from TSelf.
		var clone = new TSelf();
		// Rejects a subclass of TSelf whose clone would lose the more derived type and its fields.
		var isSameType = clone.GetType() == GetType();
		// Throws before any copy when the clone's type differs from this instance's runtime type.
		Guard.IsTrue(isSameType, nameof(isSameType));

		// The result is empty; Clone fills it through CopyTo.
		return clone;
	}
}
