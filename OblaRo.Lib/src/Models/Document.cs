/*
 * A file-backed document record that marks its file as shared when the file is a PDF, recomputed
 * on each filename change.
 */
using System;
using OblaRo.Data;

namespace OblaRo.Models
{
    //========================================================================================================

    public class Document : L1MediaWithFile<Document, DocumentAttributes, Page>, IDocumentRecord
    {
        //----------------------------------------------------------------------------------------------------

        public Document(IDataContext dataContext) : base(MediaType.Document, dataContext)
        {
        }

        protected override void OnFilenameChanged()
        {
            // Set before the base handler runs, so that handler already sees the updated flag.
            IsFileShared = IsPdf;
            base.OnFilenameChanged();
        }


        //----------------------------------------------------------------------------------------------------

        public bool IsMultiPageFile => IsFileShared;

        /// <summary>
        /// Lowercases the extension before comparing, so "Scan.PDF" gives ".pdf" and counts as a
        /// PDF.
        /// </summary>
        public bool IsPdf => System.IO.Path.GetExtension(Filename).ToLower() == ".pdf";
    }
}
