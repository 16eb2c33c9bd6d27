/*
 * Resolves file paths into Word, PDF, TIFF and image objects, and also produces imageable files
 * from a Page model and images from image parameters.
 */
using OblaRo.Media;
using OblaRo.Models;

namespace OblaRo.Services
{
    public interface IDocumentProvider
    {
        IWordDocument GetWordDocument(string path);
        IPdfDocument GetPdfDocument(string path, bool doNotCache = false);
        IPdfPage GetPdfPage(string path, int pageNumber);
        /// <summary>
        /// Overload for a caller that already holds the document rather than its path.
        /// </summary>
        IPdfPage GetPdfPage(IPdfDocument document, int pageNumber);
        ITiffPage GetTiffPage(string path);
        IImageFile GetImageFile(string path);
        IImageableFile GetImageableFile(Page page);
        IImageMedia CreateImage(IImageParameters parameters);
    }
}
