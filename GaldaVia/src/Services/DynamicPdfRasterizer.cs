/*
 * Renders one page of a PDF, given by file path or by stream, to PNG bytes written into a caller's
 * stream. Both public overloads open the input, pass it to one private worker and dispose it when
 * the worker returns.
 */
using ceTe.DynamicPDF.Rasterizer;
using OblaRo.Spatial;
using System.IO;

namespace OblaRo.Services;

[ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IPdfRasterizer))]
public class DynamicPdfRasterizer : IPdfRasterizer
{
  public void RasterizePdf(string pdfPath, Stream outStream, SizeI resolution, int pageNumber)
  {
    using var input = new InputPdf(pdfPath);
    this.RasterizePdf(input, outStream, resolution, pageNumber);
  }

  public void RasterizePdf(Stream inStream, Stream outStream, SizeI resolution, int pageNumber)
  {
    using var input = new InputPdf(inStream);
    this.RasterizePdf(input, outStream, resolution, pageNumber);
  }

  private void RasterizePdf(InputPdf input, Stream outStream, SizeI resolution, int pageNumber)
  {
    try
    {
      Guard.IsFalse(Notifier.IsExecutingOnMainThread, "isMain");
      using var rasterizer = new PdfRasterizer(input, pageNumber, 1);
      // Both limits take the larger side, so a 1920x1080 resolution becomes a 1920 by 1920 pixel
      // limit.
      var maxImageSize = new MaxImageSize(resolution.LargestDimension, resolution.LargestDimension, UnitType.Pixel);
      var imageFormat = new PngImageFormat(PngColorFormat.Rgb);

      var drawing = rasterizer.Draw(imageFormat, maxImageSize);
      // Only the first image of the result is written to the output stream.
      outStream.Write(drawing[0], 0, drawing[0].Length);
    }
    catch (ceTe.DynamicPDF.Rasterizer.PdfRasterizerException exception)
    {
      // The library's exception is rethrown as the app's own PdfRasterizerException, with the
      // original as inner exception; the catch names the library type in full because both types
      // share a short name.
      throw new PdfRasterizerException("An error ocurred while rasterizing the PDF.", null, exception);
    }
  }
}
