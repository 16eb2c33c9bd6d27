/*
 * Renders one PDF page, read from a stream or path, into an output stream at a resolution.
 */
using System.IO;
using OblaRo.Spatial;

namespace OblaRo.Media;

public interface IPdfRasterizer
{
    void RasterizePdf(Stream inStream, Stream outStream, SizeI resolution, int pageNumber);
    void RasterizePdf(string pdfPath, Stream outStream, SizeI resolution, int pageNumber);
}
