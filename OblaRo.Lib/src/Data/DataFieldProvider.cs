/*
 * Builds per-type lists of data fields and uses them to copy and compare serializable objects
 * field by field. Create keeps one provider per type in a static cache, so later calls for the
 * same type get the first provider and ignore their other arguments. Fields is built once, on
 * first read, by running the fill delegate.
 */
using Autofac;
using System.Collections.Concurrent;
using OblaRo.Collections;
using OblaRo.Extensions;

namespace OblaRo.Data;

public class DataFieldProvider(Type type, DataObjectType serializingType, Action<DataFieldList> fillFieldsDel) : IDataFieldProvider
{
	private static readonly ConcurrentDictionary<Type, IDataFieldProvider> _fieldProviders = new();

	private readonly Action<DataFieldList> _fillFieldsDel = fillFieldsDel;
	private IReadOnlyArray<DataField>? _fields;
	private readonly object _lock = new();

	public void CopyValues(ISerializable source, ISerializable destination, bool deepCopy, bool doNotSetPrimaryKey = false)
	{
		if (destination == source) { return; }

		foreach (var field in Fields)
		{
			// With doNotSetPrimaryKey, the destination keeps its own primary key.
			if (doNotSetPrimaryKey && field.IsPrimaryKey) { continue; }

			field.CopyValue(source, destination, deepCopy);
		}
	}

	public bool AreValuesEquivalent(ISerializable? x, ISerializable? y, Tolerance tolerance)
	{
		// Null on either side counts as not equivalent, even when both sides are null.
		if (x is null || y is null) { return false; }
		if (x == y) { return true; }
		if (x.GetType() != y.GetType()) { return false; }

		foreach (var f in Fields)
		{
			var xValue = f.GetValue(x);
			var yValue = f.GetValue(y);
			if (xValue.TryCheckEquivalence(yValue, tolerance, out var areEquivalent))
			{
				if (!areEquivalent) { return false; }
			}
			else
			{
				// Values without their own equivalence rule are compared by their Equals.
				if (!Equals(xValue, yValue)) { return false; }
			}
		}

		return true;
	}

	public static IDataFieldProvider Create(Type type, DataObjectType serializingType, Action<DataFieldList> fillFieldsDelegate) =>
		_fieldProviders.GetOrAdd(type, _ => new DataFieldProvider(type, serializingType, fillFieldsDelegate));

	public IReadOnlyArray<DataField> Fields
	{
		get
		{
			// Double-checked: the unlocked read serves the usual case, and the second check stops
			// a thread that waited on the lock from filling the list again.
			if (_fields is not null) { return _fields; }

			using var _ = TimedLocker.Lock(_lock);

			if (_fields is not null) { return _fields; }

			var list = new DataFieldList(SerializingType, SerializingSubType);
			_fillFieldsDel(list);
			// Names are compared here with default, case-sensitive string equality.
			if (list.Select(f => f.Name).Distinct().Count() != list.Count)
			{
				throw new InvalidOperationException("Found duplicate data field names.");
			}

			_fields = list.ReadOnly;
			return _fields;
		}
	}

	public Type Type { get; } = type;

	public DataObjectType SerializingType { get; } = serializingType;

	/// <summary>
	/// For example, type LineDrawing with Drawing gives Line, a type named Drawing gives null, and
	/// a name not ending in the serializing type is used whole.
	/// </summary>
	public string? SerializingSubType { get; } =
		type.Name switch
		{
			{ } typeName when typeName == serializingType.ToString() => null,
			{ } typeName when typeName.EndsWith(serializingType.ToString()) => typeName[..^serializingType.ToString().Length],
			_ => type.Name
		};
}
