using OblaRo.Collections;
using System;
using System.Collections.Concurrent;
using System.Linq;

namespace OblaRo.Data
{
	public class DataFieldManager
	{
		/// <summary>
		/// Contains all fields for each type of data cached in a read-only container.
		/// </summary>
		/// <remarks>This cache contains the entire set of fields (database columns) for a specific type.</remarks>
		private static readonly ConcurrentDictionary<Type, IReadOnlyArray<DataField>> _fields = new ConcurrentDictionary<Type, IReadOnlyArray<DataField>>();



		private readonly Action<DataFieldList> _fillFieldsDel;

		public DataFieldManager(Type type, DataObjectType serializingType, Action<DataFieldList> fillFieldsDel)
		{
			this.Type = type;

			this.SerializingType = serializingType;
			// The sub-type is the type name minus the serializing type suffix. For example,
			// "VideoMedia" with "Media" gives "Video". An exact match gives null, and an unrelated
			// name is kept whole.
			var tt = serializingType.ToString();
			var subType = type.Name;

			if (subType == tt)
				subType = null;
			else if (subType.EndsWith(tt))
				subType = subType.Substring(0, subType.Length - tt.Length);

			this.SerializingSubType = subType;

			this._fillFieldsDel = fillFieldsDel;
		}



		#region Methods



		/// <summary>
		/// Copies the values of each data field from the <paramref name="source"/> object into the object <paramref name="destination"/>.
		/// </summary>
		/// <param name="source">The source object to get the values from.</param>
		/// <param name="destination">The destination object to set the values to.</param>
		/// <param name="deepCopy">Indicates whether to perform a deep copy on values that initially don't copy into <paramref name="destination"/> fields.</param>
		public void CopyValues(ICanSerialize source, ICanSerialize destination, bool deepCopy = false)
		{
			// Copying an object onto itself would do nothing, so it returns early.
			if (destination == source)
				return;

			foreach (var field in GetSerializableFields())
				field.CopyValue(source, destination, deepCopy);
		}

		public IReadOnlyArray<DataField> GetSerializableFields()
		{
			// Two threads can both miss the cache and fill lists. TryAdd keeps the first, but each
			// caller gets back its own list.
			if (_fields.TryGetValue(this.Type, out IReadOnlyArray<DataField> fields))
				return fields;

			var list = new DataFieldList(this.SerializingType, this.SerializingSubType);
			_fillFieldsDel(list);

			// There are some debug cases where the same field name is defined multiple times. 
			if (list.Select(f => f.Name).Distinct().Count() != list.Count)
				Guard.ThrowUnexpected();

			_fields.TryAdd(Type, list.ReadOnly);

			return list.ReadOnly;
		}

		private void CheckSerializingType(IDataObject data)
		{
			// The check is skipped when either side is Undefined, and a null sub-type on either
			// side matches any sub-type.
			if (data.Type != DataObjectType.Undefined && SerializingType != DataObjectType.Undefined)
			{
				if (data.Type != SerializingType)
					Guard.Throw(new ArgumentException("Serializing type mismatch.", nameof(data)));

				if (data.SubType != null && SerializingSubType != null && data.SubType != SerializingSubType)
					Guard.Throw(new ArgumentException("Serializing sub-type mismatch.", nameof(data)));
			}
		}

		#endregion

		#region Properties



		public Type Type
		{
			get;
		}

		public DataObjectType SerializingType
		{
			get;
		}

		public string SerializingSubType
		{
			get;
		}

		#endregion
	}
}
