/*
 * Rasterizes TIFF images into an output stream. The input can be a stream with separate input and
 * output sizes, or a file path with a single size.
 */
using System.IO;
using OblaRo.Spatial;

namespace OblaRo.Services;

public interface ITiffRasterizer
{
    void RasterizeTiff(Stream inStream, SizeI inResolution, Stream outStream, SizeI outResolution);
    void RasterizeTiff(string tiffPath, Stream outStream, SizeI resolution);
}
