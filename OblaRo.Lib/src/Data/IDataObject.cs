namespace OblaRo.Data;

/// <summary>
/// A named set of data values with the type tags that map it back to its class.
/// </summary>
public interface IDataObject : IEquivalence
{
	DataObjectType Type { get; }

	string? SubType { get; }

	bool IsReadOnly { get; }

	/// <summary>
	/// Values by name; names ignore case.
	/// </summary>
	IReadOnlyDictionary<string, DataValue> Values { get; }

	/// <summary>
	/// Gets a data value, or DataValue.Empty when there is none of that name.
	/// </summary>
	DataValue Get(string name);

	/// <summary>
	/// Gets a data value converted to the specified type.
	/// </summary>
	bool TryGet(Type type, string name, out object? value);

	/// <summary>
	/// Sets a data value; null removes it.
	/// </summary>
	void Set(string name, object? value);

	void Remove(string name);

	void Clear();
}
