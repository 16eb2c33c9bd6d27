/*
 * Builds a PDF from image paths or from existing pages, and rasterizes one page from a stream or a
 * file into an output stream at a given resolution. It can also check a document's page count, and
 * it offers a separate warm-up call.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using OblaRo.Media;
using OblaRo.Models;
using OblaRo.Spatial;
using OblaRo.Threading;

namespace OblaRo.Services
{
    public interface IPdfToolkit
    {
        void WarmUp();
        void CreatePdf(IEnumerable<string> inputImagePaths, string outputPdfPath, IExecutionStatus status);
        void CreatePdf(IEnumerable<IPdfPage> inputPdfPages, string outputPdfPath, IExecutionStatus status);
        void RasterizePdf(Stream inStream, Stream outStream, SizeI resolution, int pageNumber);
        void RasterizePdf(string pdfPath, Stream outStream, SizeI resolution, int pageNumber);
        Task CheckPageCount(Document document, CancellationToken token = default);
    }
}
