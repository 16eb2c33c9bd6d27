/*
 * Renders a TIFF into an output stream; the stream input also requires its resolution.
 */
using System.IO;
using OblaRo.Spatial;

namespace OblaRo.Media;

public interface ITiffRasterizer
{
    void RasterizeTiff(Stream inStream, SizeI inResolution, Stream outStream, SizeI outResolution);
    void RasterizeTiff(string tiffPath, Stream outStream, SizeI resolution);
}
