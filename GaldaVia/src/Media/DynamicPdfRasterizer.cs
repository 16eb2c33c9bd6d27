/*
 * Rasterizes one PDF page, given as a file path or a stream, into PNG bytes written to an output
 * stream. Both public overloads open an InputPdf, dispose it after use, and hand it to the private
 * overload. That overload refuses to run on the main thread, renders the page in RGB within the
 * requested resolution's largest side, and rewraps the library's rasterizer exception.
 */
using System.IO;
using ceTe.DynamicPDF.Rasterizer;
using OblaRo.Media;
using OblaRo.Spatial;
using OblaRo.Utils;

namespace OblaRo.Media
{
    /// <summary>
    /// Rasterizes PDFs using the DynamicPDF PDF rasterizer.
    /// </summary>
    [ServiceRegistration(ServiceInstanceScope.Transient, typeof(IPdfRasterizer))]
    public class DynamicPdfRasterizer : IPdfRasterizer
    {
        /// <inheritdoc />
        public void RasterizePdf(string pdfPath, Stream outStream, SizeI resolution, int pageNumber)
        {
            using var input = new InputPdf(pdfPath);
            RasterizePdf(input, outStream, resolution, pageNumber);
        }

        /// <inheritdoc />
        public void RasterizePdf(Stream inStream, Stream outStream, SizeI resolution, int pageNumber)
        {
            using var input = new InputPdf(inStream);
            RasterizePdf(input, outStream, resolution, pageNumber);
        }

        private void RasterizePdf(InputPdf input, Stream outStream, SizeI resolution, int pageNumber)
        {
            try
            {
                // Callers must run rasterization off the main thread, or this guard throws.
                Guard.IsFalse(Notifier.IsExecutingOnMainThread, "isMain");

                using var renderer = new PdfRasterizer(input, pageNumber, 1);
                // Both limits take the largest dimension, so a 1920 x 1080 request caps each side
                // at 1920 pixels.
                var maxImageSize = new MaxImageSize(resolution.LargestDimension, resolution.LargestDimension, UnitType.Pixel);
                var pngFormat = new PngImageFormat(PngColorFormat.Rgb);
                var imageBuffer = renderer.Draw(pngFormat, maxImageSize);
                // Only the first buffer that Draw returns is written to the stream.
                outStream.Write(imageBuffer[0], 0, imageBuffer[0].Length);
            }
            catch (ceTe.DynamicPDF.Rasterizer.PdfRasterizerException rex)
            {   // Wrap DynamicPDF's exception in an exception we own
                // Only the library's rasterizer exception is wrapped; any other exception passes
                // through unchanged.
                throw new PdfRasterizerException("An error ocurred while rasterizing the PDF.", rex);
            }
        }
    }
}
