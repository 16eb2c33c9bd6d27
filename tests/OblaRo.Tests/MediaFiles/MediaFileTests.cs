/*
 * Builds real files in a temporary folder, PDFs with iTextSharp and a PNG with SkiaSharp, then
 * opens them through the media classes over a mocked media context and checks what those classes
 * report. Context() shares one partial-mock FileManager between the app and media mocks, and it
 * gives the app mock default settings, so file and settings calls reach working code. The
 * remaining tests cover a PDF's page count, a rotated page's size, an image's sticker being added,
 * suppressed and removed, and a sticker font's fallback.
 */
using iTextSharp.text;
using iTextSharp.text.pdf;
using Moq;
using OblaRo.Drawing;
using OblaRo.Drawing.Annotations;
using OblaRo.IO;
using OblaRo.Media;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Spatial;
using OblaRo.Threading;
using SkiaSharp;
using Xunit;
using Color = OblaRo.Drawing.Color;
using Rectangle = OblaRo.Spatial.Rectangle;
using JsonSerializer = OblaRo.IO.Formats.JsonSerializer;

namespace OblaRo.Tests.MediaFiles;

/// <summary>
/// Document pages as the media provider makes them: PDF documents (iTextSharp) and image files
/// with their exhibit stickers.
/// </summary>
public class MediaFileTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own folder, so files from different tests never collide.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("media-files").FullName;

    /// <summary>
    /// The recursive delete removes every file a test wrote there.
    /// </summary>
    public void Dispose() => Directory.Delete(_folder, true);

    /// <summary>
    /// A media context over the core's own FileManager; nothing is shown, so unloading finds no
    /// views.
    /// </summary>
    private static IMediaContext Context()
    {
        var media = new Mock<IMediaContext> { DefaultValue = DefaultValue.Mock };
        var app = new Mock<IOblaRoContext> { DefaultValue = DefaultValue.Mock };
        // CallBase makes the mock run FileManager's real methods; its lazies resolve to the app
        // and media mocks, which are set up to return this same object.
        var files = new Mock<FileManager>(new Mock<IWorkList>().Object, new Lazy<INavigationService>(() => null!),
            new Lazy<IMediaContext>(() => media.Object), new Lazy<IOblaRoContext>(() => app.Object)) { CallBase = true };
        app.Setup(a => a.FileManager).Returns(files.Object);
        // Defaults are filled in so code reading AppSettings gets real values rather than
        // auto-made mocks.
        var settings = new TestAppSettings(new SettingsSerializer(), app.Object);
        settings.SetDefaults();
        app.Setup(a => a.AppSettings).Returns(settings);
        media.Setup(m => m.FileManager).Returns(files.Object);
        media.Setup(m => m.PdfContentSerializer).Returns(new JsonSerializer());
        return media.Object;
    }

    [Fact]
    public void A_pdf_document_counts_its_pages()
    {
        var path = Path.Combine(_folder, "exhibit.pdf");
        using (var stream = File.Create(path))
        {
            var document = new Document();
            PdfWriter.GetInstance(document, stream);
            document.Open();
            for (var i = 1; i <= 3; i++)
            {
                document.Add(new Paragraph("Page " + i));
                // iTextSharp ignores NewPage on an empty page, so the call after the third
                // paragraph adds no fourth page.
                document.NewPage();
            }
            document.Close();
        }

        var pdf = new TextSharpPdfDocument(path, Context());

        Assert.Equal(3, pdf.GetPageCount());
        // Page numbers run from 1, so page 4 of three is out of range.
        Assert.Throws<ArgumentException>(() => pdf.GetPage(4));
    }

    [Fact]
    public void A_rotated_pdf_page_keeps_its_unrotated_size_after_its_dimensions_are_read()
    {
        var path = Path.Combine(_folder, "landscape.pdf");
        using (var stream = File.Create(path))
        {
            // A 100 by 200 page, shown turned a quarter (/Rotate 90).
            var document = new Document(new iTextSharp.text.Rectangle(100, 200).Rotate());
            PdfWriter.GetInstance(document, stream);
            document.Open();
            document.Add(new Paragraph("Landscape"));
            document.Close();
        }
        var context = Context();
        // The layout size keeps a height of 792 and scales the width by the aspect: an aspect of
        // 0.5 gives 396 by 792.
        Mock.Get(context).Setup(m => m.GetMediaSizeInPoints(It.IsAny<Aspect>())).Returns((Aspect a) => new Size(792 * a.Ratio, 792));
        var page = new TextSharpPdfPage(new TextSharpPdfDocument(path, context), 1, context);

        // Reading the dimensions must not swap the width and height for the /Rotate entry, which
        // the next assertion checks.
        page.GetDimensions();

        Assert.Equal((100f, 200f), (page.Size.Width, page.Size.Height));
    }

    [Fact]
    public async Task An_exhibit_sticker_on_an_image_is_left_out_on_request_and_comes_off_again()
    {
        var path = Path.Combine(_folder, "photo.png");
        using (var white = new SKBitmap(200, 300))
        {
            white.Erase(SKColors.White);
            using var data = white.Encode(SKEncodedImageFormat.Png, 100);
            File.WriteAllBytes(path, data.ToArray());
        }
        // Decoded before stamping, so the later checks compare against the untouched pixels.
        var original = SKBitmap.Decode(path);
        var sticker = new ExhibitSticker(new Rectangle(100, 600, 200, 100));
        sticker.Style.Fill = new SolidColorBrush(new Color(0xff, 0xff, 0, 0));
        var image = new ImageFile(path, Context());

        await image.AddStamp(sticker, "OblaRoSticker", settings: new ExhibitStickerSettings());

        // The sticker is in the file's pixels (layout 792 high: 300 px, so x 38..76, y 227..265).
        using (var stamped = SKBitmap.Decode(path))
            Assert.Equal(SKColors.Red, stamped.GetPixel(60, 250));
        Assert.True(image.HasStamp("OblaRoSticker"));
        Assert.False(image.HasStamp("Other"));
        Assert.NotNull(image.GetStampSettings("OblaRoSticker"));

        // Rendering with SuppressStampsWithName leaves that stamp out without changing the file,
        // so the sticker's pixel shows the original white.
        using (var rendered = SKBitmap.Decode(image.GetImage(new ImageParameters(image) { SuppressStampsWithName = "OblaRoSticker" })))
            Assert.Equal(original.GetPixel(60, 250), rendered.GetPixel(60, 250));

        // Removing the named stamp rewrites the file, and every pixel must match the original
        // again.
        await image.RemoveStamps("OblaRoSticker");

        Assert.False(image.HasStamp("OblaRoSticker"));
        Assert.Null(image.GetStampSettings("OblaRoSticker"));
        using (var restored = SKBitmap.Decode(path))
            Assert.Equal(original.Pixels, restored.Pixels);
    }

    [Fact]
    public void A_sticker_font_that_is_not_registered_falls_back_to_helvetica()
    {
        // Calibri is not registered with PdfResources here, so GetFont falls back to the built-in
        // Helvetica.
        var font = new PdfResources().GetFont("Calibri", FontVariant.Regular);

        Assert.Equal(BaseFont.HELVETICA, font.PostscriptFontName);
    }
}
