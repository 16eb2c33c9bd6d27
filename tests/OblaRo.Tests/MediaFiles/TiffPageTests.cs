/*
 * Writes a blue 300 by 150 RGB TIFF with LibTiff, then renders it through TiffPage. A mocked media
 * context supplies a real rasterizer and a partly mocked file manager. The result is decoded with
 * SkiaSharp, and its size and colour are checked at the default bound and at a 100-pixel bound.
 */
using BitMiracle.LibTiff.Classic;
using Moq;
using OblaRo.IO;
using OblaRo.Media;
using OblaRo.Services;
using OblaRo.Threading;
using SkiaSharp;
using Xunit;

namespace OblaRo.Tests.MediaFiles;

/// <summary>
/// A TIFF page as the media provider makes it, rendered through the media context's rasterizer.
/// </summary>
public class TiffPageTests : IDisposable
{
    /// <summary>
    /// xUnit makes an instance per test, so each test gets its own temp folder, deleted with its
    /// contents on Dispose.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("tiff-page").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    [Fact]
    public void A_tiff_page_renders_to_a_png_within_the_maximum_resolution()
    {
        // A 300 x 150 RGB strip image, blue.
        var path = Path.Combine(_folder, "scan.tif");
        using (var tiff = Tiff.Open(path, "w"))
        {
            tiff.SetField(TiffTag.IMAGEWIDTH, 300);
            tiff.SetField(TiffTag.IMAGELENGTH, 150);
            tiff.SetField(TiffTag.SAMPLESPERPIXEL, 3);
            tiff.SetField(TiffTag.BITSPERSAMPLE, 8);
            tiff.SetField(TiffTag.PHOTOMETRIC, Photometric.RGB);
            tiff.SetField(TiffTag.PLANARCONFIG, PlanarConfig.CONTIG);
            // All 150 rows go into a single strip.
            tiff.SetField(TiffTag.ROWSPERSTRIP, 150);
            var row = new byte[300 * 3];
            for (var x = 0; x < 300; x++)
                row[x * 3 + 2] = 0xff;
            for (var y = 0; y < 150; y++)
                tiff.WriteScanline(row, y);
        }

        var app = new Mock<IOblaRoContext> { DefaultValue = DefaultValue.Mock };
        var media = new Mock<IMediaContext> { DefaultValue = DefaultValue.Mock };
        // CallBase runs the real FileManager members over these mocked dependencies.
        var files = new Mock<FileManager>(new Mock<IWorkList>().Object, new Lazy<INavigationService>(() => null!),
            new Lazy<IMediaContext>(() => media.Object), new Lazy<IOblaRoContext>(() => app.Object)) { CallBase = true };
        media.Setup(m => m.FileManager).Returns(files.Object);
        // Only the rasterizer is real; every other member of the media context returns a mock.
        media.Setup(m => m.TiffRasterizer).Returns(new TiffRasterizer());
        var page = new TiffPage(path, media.Object);

        // Within the default bound the page keeps its pixels; a smaller bound fits its long side.
        using (var full = SKBitmap.Decode(page.GetImage(new ImageParameters(page))))
        {
            // At 300 by 150 the page fits within the default bound, so it is not scaled.
            Assert.Equal((300, 150), (full.Width, full.Height));
            Assert.Equal(SKColors.Blue, full.GetPixel(150, 75));
        }
        // A bound of 100 fits the long side: 300 scales to 100, a third, so 150 becomes 50.
        using (var bounded = SKBitmap.Decode(page.GetImage(new ImageParameters(page), 100)))
            Assert.Equal((100, 50), (bounded.Width, bounded.Height));
    }
}
