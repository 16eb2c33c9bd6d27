using OblaRo.Data;
using OblaRo.Media;

namespace OblaRo.Models
{
    public class Page : L2MediaWithFile<Page, PageAttributes, Document, Treatment>, IMediaSourceRecord, IMediaRecordWithFile<IImageableFile>, IAnnotateableRecord, IAdmittableRecord
    {
        public Page(IDataContext dataContext) : base(MediaType.Page, dataContext) { }

        /// <summary>
        /// Pages of a shared multi-page file use the parent document's file path instead of their
        /// own.
        /// </summary>
        public override string GetRelativeFilePath() =>
            IsFileShared ? Parent?.GetRelativeFilePath() ?? string.Empty : base.GetRelativeFilePath() ?? string.Empty;

        protected override void OnBarcodeIdChanged(int previousValue)
        {
            base.OnBarcodeIdChanged(previousValue);

            // A first assignment, with previous id 0, needs no page override.
            if (previousValue == 0)
            {
                return;
            }

            // Because the content id change updates the filename, it is possible this record is part of a
            // multi-page file, even though it may not need the page number after creation (i.e. secondary pages).
            // Set the page override using the original id so secondary pages can always find their original page number.
            if (Parent?.IsFileShared != true)
            {
                return;
            }

            // An existing ":n" override is kept so the original page number is never overwritten
            // by a later id change.
            if (GetPageNumberFromFilename() != null)
            {
                return;
            }

            // For example, a page whose previous id was 3 gets the filename ":3", and that value
            // is read back as its page number.
            Filename = $":{previousValue}";
        }

        /// <summary>
        /// Returns 1 for single-file pages, otherwise the ":n" override if present, otherwise the
        /// barcode id.
        /// </summary>
        public virtual int GetPageNumberInFile()
        {
            if (Parent?.IsFileShared != true)
            {
                return 1;
            }

            if (GetPageNumberFromFilename() is int index)
            {
                return index;
            }

            return BarcodeId;
        }

        private int? GetPageNumberFromFilename() => Filename is not null && Filename.StartsWith(":") && int.TryParse(Filename[1..], out int index) ? index : null;
        private bool IsFileShared => Parent?.IsFileShared ?? false;
        public bool IsMultiPageFile => IsFileShared;
        public override bool OwnsFile => !IsFileShared;
        /// <summary>
        /// Matches both ".tif" and ".tiff", case-insensitively.
        /// </summary>
        public bool IsTiff => Path.GetExtension(GetRelativeFilePath()).ToLower().StartsWith(".tif");
        public bool IsPdf => Path.GetExtension(GetRelativeFilePath()).ToLower() == ".pdf";
    }
}
