/*
 * Event data for one record or an array of records, plus the record source given by whoever raises
 * the event.
 */
using OblaRo.Collections;
using OblaRo.Data;

namespace OblaRo.Models
{
	public class RecordsEventArgs : ItemsEventArgs<IRecord>
	{
		#region Public Properties

		public IRecordSource Source { get; }

		#endregion

		#region Constructor

		public RecordsEventArgs(IRecord item, IRecordSource source) : base(item)
		{
			Source = source;
		}

		public RecordsEventArgs(IReadOnlyArray<IRecord> items, IRecordSource source) : base(items)
		{
			Source = source;
		}

		#endregion
	}
}
