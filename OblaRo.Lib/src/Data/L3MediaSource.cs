using OblaRo.Models;

namespace OblaRo.Data
{
	/// <summary>
	/// A record source for L3 media
	/// </summary>
	public class L3MediaSource<TL3Media, TL2Media> : ChildMediaRecordSource<TL3Media, TL2Media> where TL3Media : class, IL3Media where TL2Media : class, IL2Media
	{
		/// <summary>Creates a new instance of this class.</summary>
		/// <param name="parentRecordSource">The parent record source.</param>
		/// <param name="dataContext">The media database.</param>
		public L3MediaSource(IMediaRecordSource<TL2Media> parentRecordSource, IDataContext dataContext) :
			base(parentRecordSource, RecordSourceLocation.L3Media, dataContext.CreateFieldsInfo<Designation>(true), dataContext)
		{ }
	}
}
