using System.Data;
using OblaRo.Collections;
using OblaRo.Models;

namespace OblaRo.Data
{
	/// <summary>
	/// Loads records of one type from one database table (its Location) and describes how they are
	/// filtered and ordered by default.
	/// </summary>
	public interface IRecordSource
	{
		/// <summary>
		/// Gets the type of record that this source supports.
		/// </summary>
		Type RecordType { get; }

		/// <summary>
		/// Gets the database table where the records are stored.
		/// </summary>
		string Location { get; }

		DataFieldsInfo FieldInfo { get; }

		IDataContext DataContext { get; }

		bool TrackChanges { get; set; }

		/// <summary>
		/// Determines whether any of the specified types is sourced by this source.
		/// </summary>
		bool IsSourceForAnyType(params Type?[] types);

		bool IsSource(IRecord record);

		/// <summary>
		/// Creates a record and populates it from the specified data.
		/// </summary>
		IRecord CreateRecord(IDataRecord data);

		IRecordFilter GetDefaultFilter(bool includeDescendantFilters = false);

		IRecordFilter GetDefaultFilter(bool includeDescendantFilters, out IReadOnlyArray<RecordSearchFilter> searchFilter);

		IRecordOrder GetDefaultOrder();
	}

	/// <summary>
	/// A source of records of type <typeparamref name="TRecord"/>.
	/// </summary>
	public interface IRecordSource<TRecord> : IRecordSource
		where TRecord : class, IRecord
	{
		new TRecord CreateRecord(IDataRecord data);
	}

	/// <summary>
	/// A source of child records, tied to the source of their parents.
	/// </summary>
	public interface IRecordSource<TRecord, TParent> : IRecordSource<TRecord>, IChildSource
		where TRecord : class, IRecord
		where TParent : class, IRecord
	{
		/// <summary>
		/// Gets the type of the parent record.
		/// </summary>
		Type ParentType { get; }

		/// <summary>
		/// Gets the source for the parent records.
		/// </summary>
		IRecordSource<TParent> ParentRecordSource { get; }
	}
}
