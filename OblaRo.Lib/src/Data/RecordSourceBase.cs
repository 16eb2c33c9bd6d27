using System.Data;
using OblaRo.Collections;
using OblaRo.Models;
using static System.Linq.Enumerable;

namespace OblaRo.Data
{
	/// <summary>
	/// Provides functionality to load and save objects of a specific type to and from an underlying database table.
	/// </summary>
	/// <typeparam name="TRecord">The type of object handled by this sorting.</typeparam>
	public abstract class RecordSourceBase<TRecord> : IRecordSource<TRecord>
		where TRecord : class, IRecord
	{
		/// <summary>
		/// Determines whether the specified types are sourced by this source.
		/// </summary>
		/// <param name="types">The types.</param>
		/// <returns><c>true</c> if the specified type is sourced by this source; otherwise, <c>false</c>.</returns>
		public bool IsSourceForAnyType(params Type?[] types)
		{
			// True when at least one non-null type can be assigned to TRecord, which covers
			// derived types; null entries are skipped.
			return types.Any((t) => t != null && typeof(TRecord).IsAssignableFrom(t));
		}

		/// <summary>
		/// Creates a record and populates it from the specified data.
		/// </summary>
		public virtual TRecord CreateRecord(IDataRecord data)
		{
			var record = CreateRecordInstance(data);
			PopulateRecord(record, data);
			return record;
		}

		IRecord IRecordSource.CreateRecord(IDataRecord data)
		{
			return this.CreateRecord(data);
		}

		public IRecordFilter GetDefaultFilter(bool includeDescendantFilters = false)
		{
			return this.GetDefaultFilter(includeDescendantFilters, out _);
		}

		/// <summary>
		/// The base defines no default filter, returns null and an empty search filter list;
		/// subclasses override this.
		/// </summary>
		public virtual IRecordFilter GetDefaultFilter(bool includeDescendantFilters, out IReadOnlyArray<RecordSearchFilter> searchFilter)
		{
			searchFilter = ReadOnlyArray<RecordSearchFilter>.Empty;
			return null!;
		}

		/// <summary>
		/// Ordering falls back to the primary key.
		/// </summary>
		public virtual IRecordOrder GetDefaultOrder() => RecordOrder.ByPrimaryKey(this);

		public bool IsSource(IRecord record) => record is TRecord;

		public DataFieldsInfo FieldInfo { get; }

		public IDataContext DataContext { get; }

		/// <summary>
		/// Gets the database table where the encapsulated objects are stored.
		/// </summary>
		public string Location { get; }

		/// <summary>
		/// Gets the type of record that this provider supports.
		/// </summary>
		public Type RecordType { get; }

		public bool TrackChanges { get; set; } = true;

		/// <summary>
		/// Initializes a new instance of the <see cref="RecordSourceBase{TRecord}"/> class.
		/// </summary>
		/// <param name="sourceTable">The database table where the encapsulated objects are stored.</param>
		/// <param name="fieldInfo">The cached information about the object's fields.</param>
		/// <param name="dataContext"></param>
		protected RecordSourceBase(RecordSourceLocation sourceTable, DataFieldsInfo fieldInfo, IDataContext dataContext) : this(sourceTable.ToString(), fieldInfo, dataContext) { }

		protected RecordSourceBase(string sourceTable, DataFieldsInfo fieldInfo, IDataContext dataContext)
		{
			this.FieldInfo = fieldInfo;
			this.DataContext = dataContext;
			this.Location = sourceTable;

			this.RecordType = typeof(TRecord);
		}

		/// <summary>
		/// Creates the new record that will be populated.
		/// </summary>
		/// <param name="data">The source of the data.</param>
		protected virtual TRecord CreateRecordInstance(IDataRecord data)
		{
			// Instances come from the data context, not from a direct constructor.
			return DataContext.CreateRecord<TRecord>();
		}

		/// <summary>
		/// Holds the last adapter so that reading many rows from one data reader needs only one
		/// adapter.
		/// </summary>
		private DataRecordAdapter? _previousAdapter;

		protected void PopulateRecord(TRecord record, IDataRecord source)
		{
			var adapter = _previousAdapter;
			// A new adapter is needed whenever the source, serializer or record field set differs
			// from the cached one; reusing it otherwise would map fields wrongly.
			if (adapter?.Source != source || adapter?.Serializer != DataContext.DataSerializer || adapter?.Fields != record.DataFields)
			{
				adapter = new DataRecordAdapter(source, record.DataFields, this.DataContext.DataSerializer);
				_previousAdapter = adapter;
			}
			adapter.CopyTo(record);
		}
	}
}
