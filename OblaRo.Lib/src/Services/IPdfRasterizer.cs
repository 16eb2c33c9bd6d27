/*
 * Rasterizes one PDF page at a given pixel resolution into an output stream, with the source given
 * either as a stream or as a path.
 */
using System.IO;
using OblaRo.Spatial;

namespace OblaRo.Services;

public interface IPdfRasterizer
{
    void RasterizePdf(Stream inStream, Stream outStream, SizeI resolution, int pageNumber);
    void RasterizePdf(string pdfPath, Stream outStream, SizeI resolution, int pageNumber);
}
