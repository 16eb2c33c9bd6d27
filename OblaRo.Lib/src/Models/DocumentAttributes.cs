/*
 * Adds a page count and a file size to the base media attributes, registers both for serialization
 * under their property names, and routes every change through Notifier.SetProperty.
 */
using OblaRo.Data;

namespace OblaRo.Models
{
    //========================================================================================================

    public class DocumentAttributes : MediaAttributes<DocumentAttributes> 
    {
        /// <summary>
        /// Both fields start at zero until a value is assigned or loaded.
        /// </summary>
        private int _filePageCount;
        private long _fileSize;

        //----------------------------------------------------------------------------------------------------

        protected override void FillSerializableFields(IDataFields fields)
        {
            base.FillSerializableFields(fields);

            // The registered setters go through the properties, so loaded values pass through the
            // same SetProperty path as assignments made in code.
            fields.ForType<DocumentAttributes>()
                .Add<int>("FilePageCount", r => r.FilePageCount, (r, v) => r.FilePageCount = v)
                .Add<long>("FileSize", r => r.FileSize, (r, v) => r.FileSize = v);
        }

        //----------------------------------------------------------------------------------------------------

        public int FilePageCount
        {
            get => _filePageCount;
            set => Notifier.SetProperty(ref _filePageCount, value);
        }

        public long FileSize
        {
            get => _fileSize;
            set => Notifier.SetProperty(ref _fileSize, value);
        }
    }
}
