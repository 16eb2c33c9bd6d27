/*
 * Reads column values from a data record row into DataValue instances using a list of DataField
 * entries. A field is found by case-insensitive name, its Index selects the column, and its CLR
 * type picks which typed getter reads the column. TryGet adds a type check and turns the resulting
 * DataValue into an instance of the requested type.
 */
using System;
using System.Data;
using System.Linq;

using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.IO;
using OblaRo.Models;

namespace OblaRo.Data
{
	public static class DataRecordHelper
	{
		#region Extension Methods

		public static void CopyTo(this IDataRecord source, IRecord destination, ISerializer serializer = null)
		{
		}

		private static bool TryGet(IDataRecord source, IReadOnlyArray<DataField> fields, ISerializer serializer, Type type, string name, out object value)
		{
			value = null;

			// Linear scan that ignores case; if names collide, the first match wins.
			var field = fields.FirstOrDefault(f => String.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));
			if (field == null)
				return false;

			// Example: asking for object accepts any field, but asking for String on an Int32
			// field returns false before the column is read.
			if(!type.IsAssignableFrom(field.Type))
			{
				return false;
			}

			// Serializer is for ICanSerialize value types; Documents / ActorTemplates, etc.
			var val = Get(source, fields, serializer, field);
			if (!val.TryCreateInstanceAs(type, out value))
				return false;

			return true;
		}

		private static DataValue Get(IDataRecord source, IReadOnlyArray<DataField> fields, ISerializer serializer, string name)
		{
			var field = fields.FirstOrDefault(f => String.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));
			if (field == null)
				return DataValue.Empty;

			return Get(source, fields, serializer, field);
		}

		private static DataValue Get(IDataRecord source, IReadOnlyArray<DataField> fields, ISerializer serializer, DataField field)
		{
			try
			{
				var type = field.Type;
				var index = field.Index;

				// A database null returns Empty at once, so no typed getter is called on a null
				// column.
				if (source.IsDBNull(index))
					return DataValue.Empty;

				// Nullable<T> is unwrapped so an int? field reads like int; other generic types
				// keep their type because GetUnderlyingType returns null for them.
				if (type.IsGenericType)
				{
					var ut = Nullable.GetUnderlyingType(type);
					if (ut.NotNull())
						type = ut;
				}

				// Float numeric types.
				if (type.IsFloatType())
					return new DataValue(source.GetDouble(index));

				// Integer and generic numeric types.
				if (type.IsNumericType())
					return new DataValue((double)source.GetInt64(index));

				if (type == typeof(Boolean))
					return new DataValue(source.GetBoolean(index));

				if (type == typeof(String))
					return new DataValue(source.GetString(index));

				// Enums and other value types are read as text and parsed by DataValue.TryCreate;
				// if parsing fails, control falls through to the ICanSerialize check.
				if (type.IsEnum || type.IsValueType)
				{
					if (DataValue.TryCreate(source.GetString(index), out DataValue val))
						return val;
				}

				// Serialized content.
				if (typeof(ICanSerialize).IsAssignableFrom(type))
					return serializer.Deserialize(source.GetString(index));
			}
			catch (Exception e)
			{
				// Any exception from a getter or the serializer is logged under the database
				// aspect. The method then returns Empty, as it also does when no type branch
				// matched.
				Log.Handle(e, LogAspect.IO_Database);
			}

			return DataValue.Empty;
		}

		#endregion
	}
}
