/*
 * Event data holding a read-only array of case records, stored by the items base class.
 */
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Models;

namespace OblaRo.Models
{
	public class RecordSelectionEventArgs : ItemsEventArgs<ICaseRecord>
	{
		#region Constructor

		public RecordSelectionEventArgs(IReadOnlyArray<ICaseRecord> items)
			: base(items)
		{

		}

		#endregion
	}
}
