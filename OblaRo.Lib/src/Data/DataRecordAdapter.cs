/*
 * Presents one database row as a read-only IDataObject. Each field is mapped to a column, read
 * with the getter that matches its declared type, and wrapped in a DataValue. Column ordinals are
 * looked up once per name and cached. Writes throw, and equivalence is by reference only.
 */
using Autofac;
using System.Data;
using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.IO;

namespace OblaRo.Data;

public class DataRecordAdapter: IDataRecordAdapter
{
	private readonly Dictionary<string, int> _fieldIndicesByName = new Dictionary<string, int>();

	public DataRecordAdapter(IDataRecord source, IReadOnlyArray<DataField> fields, ISerializer serializer) : this(source, fields, serializer, null) { }

	public DataRecordAdapter(IDataRecord source, IReadOnlyArray<DataField> fields, ISerializer serializer, string? sourceFieldNamePrefix)
	{
		Source = source;
		Serializer = serializer;
		Fields = fields;
		SourceFieldNamePrefix = sourceFieldNamePrefix;
	}

	public bool IsEquivalent(object other) =>
		IsEquivalent(other, Tolerance.DefaultOffset);

	/// <summary>
	/// Only the same adapter instance counts as equivalent, and the tolerance is not used.
	/// </summary>
	public bool IsEquivalent(object other, Tolerance tolerance) =>
		other == this;

	/// <summary>
	/// The adapter reads a database row, which cannot be written through it.
	/// </summary>
	public void Clear() =>
		throw new InvalidOperationException();

	public void Remove(string name) =>
		throw new InvalidOperationException();

	public void Set(string name, object? value) =>
		throw new InvalidOperationException();

	public bool TryGet(Type type, string name, out object? value)
	{
		value = null;
		var field = Fields.FirstOrDefault(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));
		if (field is null) { return false; }

		var fieldType = field.Type;
		// The requested type must accept the field's declared type. Asking for object on an int
		// field passes, but asking for int on a long field returns false.
		if (!type.IsAssignableFrom(fieldType)) { return false; }

		var data = Get(field);
		if (!data.TryCreateInstanceAs(type, out value)) { return false; }

		return true;
	}

	public DataValue Get(string name) =>
		Fields.FirstOrDefault(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase)) switch
		{
			DataField field => Get(field),
			_ => DataValue.Empty
		};

	public DataValue Get(DataField field)
	{
		try
		{
			var name = field.Name;
			var type = field.Type;

			// handle prefixes
			if (!String.IsNullOrEmpty(SourceFieldNamePrefix))
			{
				// With prefix "p_", field Name reads column p_Name.
				name = SourceFieldNamePrefix + name;
			}

			// The ordinal is cached by the prefixed name. A missing column makes GetOrdinal throw,
			// and the method then returns Empty below.
			if (!_fieldIndicesByName.TryGetValue(name, out var fieldIndex))
			{
				fieldIndex = Source.GetOrdinal(name);
				_fieldIndicesByName.Add(name, fieldIndex);
			}

			if ((Source.IsDBNull(fieldIndex))) { return DataValue.Empty; }

			// Nullable<int> becomes int. Other generic types stay as they are, because
			// GetUnderlyingType returns null for them.
			if (type.IsGenericType) // assume a nullable type
			{
				type = Nullable.GetUnderlyingType(type) ?? type;
			}

			// note: long and ulong both take a long to SetValue and we need to deserialize cautiously
			// note: DataValue only supports doubles as numeric values from SQLite.

			if (type == typeof(long) || type == typeof(ulong)) { return new((double)Source.GetInt64(fieldIndex)); }
			// Integer columns are read as double and truncated, so 3.9 becomes 3.
			if (type.IsIntType()) { return new((int)Source.GetDouble(fieldIndex)); }
			if (type.IsNumericType()) { return new(Source.GetDouble(fieldIndex)); } // double, float
			if (type == typeof(bool)) { return new(Source.GetBoolean(fieldIndex)); }
			if (type == typeof(string)) { return new(Source.GetString(fieldIndex)); }
			// Enums and other value types are stored as text. If parsing fails, the remaining
			// checks run instead.
			if (type.IsEnum || type.IsValueType)
			{
				if (DataValue.TryCreate(Source.GetString(fieldIndex), out var parsedValue))
				{
					return parsedValue;
				}
			}
			if (type == typeof(byte[]))
			{
				// Calling GetBytes with a null buffer returns the column length, which sizes the
				// array for the second read.
				var n = (int)this.Source.GetBytes(fieldIndex, 0, null, 0, 0);
				var b = new byte[n];
				this.Source.GetBytes(fieldIndex, 0, b, 0, n);
				return new(b);
			}
			if (typeof(ISerializable).IsAssignableFrom(type)) { return this.Serializer.Deserialize(this.Source.GetString(fieldIndex)); }
		} catch (Exception ex)
		{
			// Any failure is logged under the database aspect, and the field then reads as Empty.
			ex.Handle(LogAspect.IO_Database, false);
		}

		return DataValue.Empty;
	}

	public IReadOnlyArray<DataField> Fields { get; }
	public string? SourceFieldNamePrefix { get; }
	public IDataRecord Source { get; }
	public ISerializer Serializer { get; }
	public bool IsReadOnly => true;
	/// <summary>
	/// Builds a new dictionary on each access, reading every field from the row.
	/// </summary>
	public IReadOnlyDictionary<string, DataValue> Values => this.Fields.ToDictionary(f => f.Name, f => this.Get(f));

	DataObjectType IDataObject.Type => DataObjectType.Unknown;
	string? IDataObject.SubType => null;
}
