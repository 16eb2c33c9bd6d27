using System;
using System.Data;
using System.Linq;
using OblaRo.Collections;
using OblaRo.Models;

namespace OblaRo.Data
{
	/// <summary>
	/// Provides functionality to load and save objects of a specific type to and from an underlying database table.
	/// </summary>
	/// <typeparam name="TRecord">The type of object handled by this sorting.</typeparam>
	public class RecordSource<TRecord> : RecordSourceBase<TRecord>
		where TRecord : class, IRecord
	{
		/// <summary>
		/// The enum value's name is used as the table name.
		/// </summary>
		public RecordSource(RecordSourceLocation sourceTable, IDataContext dataContext)
			: this(sourceTable.ToString(), dataContext) { }

		/// <summary>
		/// Field info comes from the data context for TRecord, so callers never supply it.
		/// </summary>
		public RecordSource(string sourceTable, IDataContext dataContext)
			: base(sourceTable, dataContext.CreateFieldsInfo<TRecord>(), dataContext) { }
	}

	/// <summary>
	/// Provides functionality to load and save objects of a specific type to and from an underlying database table.
	/// </summary>
	/// <typeparam name="TRecord">The type of object handled by this sorting.</typeparam>
	/// <typeparam name="TParent">The type of the child property of the object handled by this sorting.</typeparam>
	public abstract class RecordSource<TRecord, TParent> : RecordSourceBase<TRecord, TParent>
		where TRecord : class, IChildRecord
		where TParent : class, IParentRecord
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="RecordSourceBase{TRecord}"/> class.
		/// </summary>
		/// <param name="parentRecordSource">The source for objects of type <typeparamref name="TParent"/>.</param>
		/// <param name="sourceTable">The database table where the encapsulated objects are stored.</param>
		/// <param name="fieldInfo">The cached information about the object's fields.</param>
		/// <param name="dataContext">The data context.</param>
		protected RecordSource(IRecordSource<TParent> parentRecordSource, RecordSourceLocation sourceTable, DataFieldsInfo fieldInfo, IDataContext dataContext)
			: base(parentRecordSource, sourceTable, fieldInfo, dataContext) { }

		/// <summary>
		/// Initializes a new instance of the RecordSourceBase&lt;T&gt;.class.
		/// </summary>
		/// <param name="sourceTable">The database table where the encapsulated objects are stored.</param>
		/// <param name="fieldInfo">The cached information about the object's fields.</param>
		/// <param name="dataContext">The data context.</param>
		protected RecordSource(RecordSourceLocation sourceTable, DataFieldsInfo fieldInfo, IDataContext dataContext)
			: base(sourceTable, fieldInfo, dataContext) { }
	}

	/// <summary>
	/// A source for child records that may be tied to a source of their parent records.
	/// </summary>
	public abstract class RecordSourceBase<TRecord, TParent> : RecordSourceBase<TRecord>, IRecordSource<TRecord, TParent>
		where TRecord : class, IChildRecord
		where TParent : class, IParentRecord
	{
		protected RecordSourceBase(IRecordSource<TParent> parentRecordSource, RecordSourceLocation sourceTable, DataFieldsInfo fieldInfo, IDataContext dataContext)
			: base(sourceTable, fieldInfo, dataContext)
		{
			ParentRecordSource = parentRecordSource;
		}

		/// <summary>
		/// Without a parent source, ParentRecordSource stays null despite its non-nullable type.
		/// </summary>
		protected RecordSourceBase(RecordSourceLocation sourceTable, DataFieldsInfo fieldInfo, IDataContext dataContext)
			: base(sourceTable, fieldInfo, dataContext) { }

		public override TRecord CreateRecord(IDataRecord data)
		{
			return base.CreateRecord(data);
		}

		/// <summary>
		/// Gets the type of the parent record.
		/// </summary>
		public Type ParentType => typeof(TParent);

		/// <summary>
		/// Gets the source for the parent record.
		/// </summary>
		public IRecordSource<TParent> ParentRecordSource { get; protected set; } = null!;
	}
}
