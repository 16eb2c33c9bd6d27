using OblaRo.Models;

namespace OblaRo.Data
{
	/// <summary>
	/// A record source for L2 media
	/// </summary>
	public class L2MediaSource<TL2Media, TL1Media> : ChildMediaRecordSource<TL2Media, TL1Media> where TL2Media : class, IL2Media where TL1Media : class, IL1Media
	{
		/// <summary>Creates a new instance of this class.</summary>
		/// <param name="parentRecordSource">The parent record source.</param>
		/// <param name="dataContext">The media database.</param>
		public L2MediaSource(IMediaRecordSource<TL1Media> parentRecordSource, IDataContext dataContext) :
			base(parentRecordSource, RecordSourceLocation.L2Media, dataContext.CreateFieldsInfo<DepositionSegment>(true), dataContext)
		{ }
	}
}
