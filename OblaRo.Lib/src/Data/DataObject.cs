using Autofac;
using System.Collections.Concurrent;

namespace OblaRo.Data;

public class DataObject : IDataObject
{
	#region Private Fields

	/// <summary>
	/// Keys ignore case, matching the case-insensitive field lookups used when copying to and from
	/// objects.
	/// </summary>
	private readonly ConcurrentDictionary<string, DataValue> _values = new ConcurrentDictionary<string, DataValue>(StringComparer.OrdinalIgnoreCase);

	#endregion Private Fields

	public bool IsEquivalent(object other) =>
		IsEquivalent(other, Tolerance.DefaultOffset);

	public bool IsEquivalent(object other, Tolerance tolerance)
	{
		// Tolerance is passed to each per-value comparison.
		if (other == this) { return true; }
		if (other is not IDataObject otherData) { return false; }
		if (otherData.Type != this.Type || otherData.SubType != this.SubType) { return false; }
		// Equal counts plus every key found on the other side means both hold the same key set.
		if (Values.Count != otherData.Values.Count) { return false; }

		foreach (var value in Values)
		{
			if (otherData.Values.ContainsKey(value.Key))
			{
				if (otherData.Values[value.Key].IsEquivalent(value.Value, tolerance)) { continue; }
			}
			return false;
		}

		return true;
	}

	#region Public Methods

	/// <summary>
	/// Clears all the data values in this data set.
	/// </summary>
	public void Clear() => _values.Clear();

	/// <summary>
	/// Removes a data value from this object.
	/// </summary>
	/// <param name="name">The data item's name.</param>
	public void Remove(string name) => _values.TryRemove(name, out _);

	/// <summary>
	/// Sets a data value for this object.
	/// </summary>
	/// <param name="name">The data item's name.</param>
	/// <param name="value">The data item's value.</param>
	public void Set(string name, object? value)
	{
		// Setting null removes the entry, so a missing key and a null value read back the same, as
		// DataValue.Empty.
		if (value is null)
		{
			this.Remove(name);
			return;
		}

		if (DataValue.TryCreate(value, out var data))
		{
			_values.AddOrUpdate(name, data, (k, v) => data);
		}
		else
		{
			// Values DataValue cannot represent are rejected with an exception rather than stored.
			Guard.Throw(new ArgumentException("The data value cannot be set."));
		}
	}

	/// <summary>
	/// Gets the value of the specified data item.
	/// </summary>
	/// <param name="name">The data item's name.</param>
	/// <returns>The data value.</returns>
	public DataValue Get(string name)
	{
		if (!_values.TryGetValue(name, out var value))
		{
			return DataValue.Empty;
		}
		return value;
	}

	/// <summary>
	/// Attempts to retrieve the specified value cast to a particular Type
	/// </summary>
	/// <param name="type">The Type of item to cast and retrieve.</param>
	/// <param name="name">The name of the item.</param>
	/// <param name="value">The value.</param>
	public bool TryGet(Type type, string name, out object? value)
	{
		value = null;
		if (!_values.TryGetValue(name, out var data))
		{
			return false;
		}

		// Returns false both when the name is absent and when the stored value cannot be converted
		// to the requested type.
		return data.TryCreateInstanceAs(type, out value);
	}

	#endregion Public Methods

	#region Public Properties

	public IReadOnlyDictionary<string, DataValue> Values => _values;

	public DataObjectType Type { get; set; }

	public string? SubType { get; set; }

	public bool IsReadOnly { get; set; }

	#endregion Public Properties
}
