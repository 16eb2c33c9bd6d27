using System;
using System.Data;
using OblaRo.Models;

namespace OblaRo.Data
{
	/// <summary>
	/// An abstract class used to define a record source for children media (e.g., L2, L3, L4).
	/// </summary>
	public abstract class ChildMediaRecordSource<TRecord, TParent> : RecordSource<TRecord, TParent>, IMediaRecordSource<TRecord, TParent> where TRecord : class, IChildMediaRecord where TParent : class, IMediaRecord, IParentRecord
	{
		/// <summary>Creates a new instance of this class.</summary>
		/// <param name="parentRecordSource">The parent record source.</param>
		/// <param name="sourceTable">The source table.</param>
		/// <param name="fieldInfo">The field info for this source.</param>
		/// <param name="dataContext">The media database.</param>
		protected ChildMediaRecordSource(IRecordSource<TParent> parentRecordSource, RecordSourceLocation sourceTable, DataFieldsInfo fieldInfo, IDataContext dataContext) :
			base(parentRecordSource, sourceTable, fieldInfo, dataContext)
		{ }

		/// <inheritdoc />
		protected override TRecord CreateRecordInstance(IDataRecord data)
		{
			// The media type stored in the row decides which concrete record class the data
			// context creates.
			int typeId = data.GetInt32(FieldInfo.MediaTypeField.Index);
			MediaType mediaType = (MediaType)typeId;

			TRecord? record = DataContext.CreateRecord(mediaType) as TRecord;
			// A row whose media type maps to a record of another level or class does not match
			// this source's record type and throws rather than returning a wrong record.
			if (record == null)
				throw new ArgumentException($"Expected media type {MediaRecord.GetMediaType(typeof(TRecord))}; Found {(MediaType)typeId}.", "data");

			return record;
		}

		/// <inheritdoc />
		public override IRecordOrder GetDefaultOrder()
		{
			// Child media are listed in their display order unless the caller gives another order.
			return RecordOrder.ByDisplayOrder();
		}
	}
}
