/*
 * Renders one PDF page as RGB PNG bytes into a caller-supplied stream, using the DynamicPDF
 * rasterizer. The public overloads open the PDF from a path or a stream, run the private routine,
 * then dispose it. Library rasterizer errors surface as the application's own
 * PdfRasterizerException.
 */
#region Using Directives

using System.IO;

using ceTe.DynamicPDF.Rasterizer;

using OblaRo.Services;
using OblaRo.Spatial;

#endregion

namespace OblaRo.Windows.Services
{
    [ServiceRegistration( ServiceInstanceScope.Shared, typeof( IPdfRasterizer ) )]
    public class DynamicPdfRasterizer : IPdfRasterizer
    {
        public void RasterizePdf( string pdfPath, Stream outStream,
                                                    SizeI resolution, int pageNumber )
        {
            using( var input = new InputPdf( pdfPath ) )
            {
                RasterizePdf( input, outStream, resolution, pageNumber );
            }
        }

        public void RasterizePdf( Stream inStream, Stream outStream,
                                                    SizeI resolution, int pageNumber )
        {
            using( var input = new InputPdf( inStream ) )
            {
                RasterizePdf( input, outStream, resolution, pageNumber );
            }
        }


        private void RasterizePdf( InputPdf input, Stream outStream,
                                                    SizeI resolution, int pageNumber )
        {
            try
            {
                var isMain = Notifier.IsExecutingOnMainThread;
                // Calling from the main thread fails this guard before any PDF work starts.
                Guard.IsFalse( isMain, nameof( isMain ) );

                using( var rasterizer = new PdfRasterizer( input, pageNumber, 1 ) )
                {
                    // Both bounds use the larger side, so an 800x600 request caps output at
                    // 800x800 pixels rather than forcing that exact size.
                    var imageSize = new MaxImageSize( resolution.LargestDimension,
                                                        resolution.LargestDimension,
                                                        UnitType.Pixel );

                    var format = new PngImageFormat( PngColorFormat.Rgb );
                    var renderedBytes = rasterizer.Draw( format, imageSize );
                    // Only the first rendered image is written, and the output stream is not
                    // closed here.
                    outStream.Write( renderedBytes[ 0 ], 0, renderedBytes[ 0 ].Length );
                }

            }
            catch( global::ceTe.DynamicPDF.Rasterizer.PdfRasterizerException ex )
            {
                // Only the library's rasterizer exception is wrapped; any other exception passes
                // through unchanged.
                throw new OblaRo.Services.PdfRasterizerException(
                    "An error ocurred while rasterizing the PDF.", cause: ex );
            }
        }
    }
}
