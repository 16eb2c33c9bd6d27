using System;
using System.IO;
using System.Runtime.InteropServices;
using BitMiracle.LibTiff.Classic;
using OblaRo.Spatial;
using SkiaSharp;

namespace OblaRo.Media;

/// <summary>
/// Rasterizes the first image of a TIFF (LibTiff.NET) to a PNG (SkiaSharp). As with the PDF
/// rasterizer, the resolution is a bound: the image fits inside a square of its largest
/// dimension, keeping its aspect; a smaller image is not enlarged.
/// </summary>
[ServiceRegistration(ServiceInstanceScope.InstancePerDependency, typeof(ITiffRasterizer))]
public class TiffRasterizer : ITiffRasterizer
{
    /// <inheritdoc />
    public void RasterizeTiff(string tiffPath, Stream outStream, SizeI resolution)
    {
        using var tiff = Open(tiffPath);
        using var image = ReadFirstImage(tiff);
        Write(image, new SizeI(image.Width, image.Height), outStream, resolution);
    }

    /// <inheritdoc />
    public void RasterizeTiff(Stream inStream, SizeI inResolution, Stream outStream, SizeI outResolution)
    {
        using var tiff = Tiff.ClientOpen("TIFF stream", "r", inStream, new CallerOwnedStream())
            ?? throw new FileFormatException("Invalid TIFF format.");
        using var image = ReadFirstImage(tiff);
        Write(image, inResolution, outStream, outResolution);
    }

    internal static Tiff Open(string tiffPath) =>
        Tiff.Open(tiffPath, "r") ?? throw new FileFormatException("Invalid TIFF format.");

    /// <summary>
    /// The size of the first directory's image.
    /// </summary>
    internal static SizeI ReadSize(Tiff tiff) =>
        new(tiff.GetField(TiffTag.IMAGEWIDTH)[0].ToInt(), tiff.GetField(TiffTag.IMAGELENGTH)[0].ToInt());

    /// <summary>
    /// Decodes the first directory to RGBA rows, top row first.
    /// </summary>
    private static SKBitmap ReadFirstImage(Tiff tiff)
    {
        var size = ReadSize(tiff);
        var (width, height) = (size.Width, size.Height);
        var raster = new int[width * height];
        if (!tiff.ReadRGBAImageOriented(width, height, raster, Orientation.TOPLEFT))
            throw new FileFormatException("Invalid TIFF format.");

        // LibTiff packs each pixel as A B G R from the high byte down: R, G, B, A in memory.
        var bitmap = new SKBitmap(new SKImageInfo(width, height, SKColorType.Rgba8888, SKAlphaType.Unpremul));
        Marshal.Copy(raster, 0, bitmap.GetPixels(), raster.Length);
        return bitmap;
    }

    /// <summary>
    /// Takes the image at inResolution, bounded by outResolution's largest dimension, and writes
    /// it as a PNG.
    /// </summary>
    private static void Write(SKBitmap image, SizeI inResolution, Stream outStream, SizeI outResolution)
    {
        var scale = Math.Min(1d, (double)outResolution.LargestDimension / inResolution.LargestDimension);
        var width = Math.Max(1, (int)Math.Round(inResolution.Width * scale));
        var height = Math.Max(1, (int)Math.Round(inResolution.Height * scale));

        using var scaled = width == image.Width && height == image.Height
            ? image.Copy()
            : image.Resize(new SKImageInfo(width, height, image.ColorType, image.AlphaType), new SKSamplingOptions(SKCubicResampler.Mitchell));
        using var data = scaled.Encode(SKEncodedImageFormat.Png, 100);
        data.SaveTo(outStream);
    }

    /// <summary>
    /// Reads the caller's stream without closing it when the TIFF is closed.
    /// </summary>
    private sealed class CallerOwnedStream : TiffStream
    {
        public override void Close(object clientData)
        {
        }
    }
}
