/*
 * Event data types keyed by record. One carries a single key, and another carries a list of keys
 * that can be merged with later lists. A range pairs an array of primary keys with a type.
 */
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Models;
using System;

namespace OblaRo.Models
{
	public readonly struct RecordKeyRange
	{
		#region Public Properties

		public Type Type { get; }
		public IReadOnlyArray<int> PrimaryKeys { get; }

		#endregion

		#region Constructor

		public RecordKeyRange(IReadOnlyArray<int> primaryKeys, Type type)
		{
			Type = type;
			PrimaryKeys = primaryKeys;
		}

		#endregion
	}

	public class RecordKeyEventArgs : ValueEventArgs<RecordKey>
	{
		#region Constructor

		public RecordKeyEventArgs(RecordKey key) : base(key) { }

		#endregion
	}

	public class RecordKeysEventArgs : ValuesEventArgs<RecordKey>, ICanCoalesceValue<RecordKeysEventArgs>
	{
		#region Constructor

		/// <summary>
		/// Wraps the one key in a one-element array so both constructors go through the same list
		/// base.
		/// </summary>
		public RecordKeysEventArgs(RecordKey key)
			: this(ReadOnlyArray.AsReadOnlyArrayOf(key)) { }

		public RecordKeysEventArgs(IReadOnlyArray<RecordKey> keys)
			: base(keys) { }

		#endregion

		#region CanCoalesceValue<T> Members

		/// <summary>
		/// Merging always succeeds. The result holds this instance's keys followed by the other's,
		/// and duplicates are kept.
		/// </summary>
		public bool TryCoalesce(RecordKeysEventArgs value, out RecordKeysEventArgs coalesced)
		{
			coalesced = new RecordKeysEventArgs(ReadOnlyArray.Concat(Values, value.Values));
			return true;
		}
		#endregion
	}
}
