using OblaRo.Models;

namespace OblaRo.Data
{
	/// <summary>
	/// A record source for L4 media
	/// </summary>
	public class L4MediaSource<TL4Media, TL3Media> : ChildMediaRecordSource<TL4Media, TL3Media> where TL4Media : class, IL4Media where TL3Media : class, IL3Media
	{
		/// <summary>Creates a new instance of this class.</summary>
		/// <param name="parentRecordSource">The parent record source.</param>
		/// <param name="dataContext">The media database.</param>
		public L4MediaSource(IMediaRecordSource<TL3Media> parentRecordSource, IDataContext dataContext) :
			base(parentRecordSource, RecordSourceLocation.L4Media, dataContext.CreateFieldsInfo<Link>(true), dataContext)
		{ }
	}
}
