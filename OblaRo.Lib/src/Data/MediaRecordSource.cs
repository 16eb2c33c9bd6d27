/*
 * Record source for child media records that builds each instance from the row's media type column
 * and checks that the result fits TRecord.
 */
using OblaRo.Data;
using OblaRo.Models;
using OblaRo.Services;
using System;
using System.Data;

namespace OblaRo.Data
{
	#region Constructors

	public abstract class MediaRecordSource<TRecord, TParent> : RecordSource<TRecord, TParent>, IMediaRecordSource<TRecord, TParent>
		where TRecord : class, IChildMediaRecord
		where TParent : class, IMediaRecord, IParentRecord
	{

		protected MediaRecordSource(IRecordSource<TParent> parentRecordSource, RecordSourceLocation sourceTable, DataFieldsInfo fieldInfo, IDataContext dataContext) : base(parentRecordSource, sourceTable, fieldInfo, dataContext)
		{
		}

		#endregion

		#region Methods

		protected override TRecord CreateRecordInstance(IDataRecord data)
		{
			// The column's integer is cast to MediaType, and MediaRecord.Create chooses the
			// concrete record class.
			var typeValue = (MediaType)data.GetInt32(this.FieldInfo.MediaTypeField.Index);
			var record = MediaRecord.Create(typeValue) as TRecord;
			// The as-cast gives null when the created record is not a TRecord. A row of another
			// media type then raises ArgumentException naming both types.
			if (record == null)
				throw new ArgumentException(String.Format("Expected media type {0}; Found {1}.", MediaRecord.GetMediaType(typeof(TRecord)), typeValue), nameof(data));

			return record;
		}

		#endregion
	}
}
