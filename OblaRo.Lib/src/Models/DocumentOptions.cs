/*
 * Records a document's page count and byte size as serializable fields that default to zero, with
 * each setter routed through the shared notifier.
 */
using OblaRo.Data;

namespace OblaRo.Models
{
	public class DocumentOptions : MediaOptions<DocumentOptions>
	{
		private int _filePageCount;
		private long _fileSize;

		protected override void FillSerializableFields(IDataFields fields)
		{
			base.FillSerializableFields(fields);
			fields.ForType<DocumentOptions>()
				.Add("FilePageCount", r => r.FilePageCount, (r, v) => r.FilePageCount = v, 0)
				.Add("FileSize", r => r.FileSize, (r, v) => r.FileSize = v, 0L);
		}

		public int FilePageCount
		{
			get { return _filePageCount; }
			set { Notifier.SetProperty(ref _filePageCount, value); }
		}

		public long FileSize
		{
			get { return _fileSize; }
			set { Notifier.SetProperty(ref _fileSize, value); }
		}
	}
}
