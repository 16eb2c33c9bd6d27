/*
 * Tests IPdfToolkit.CreatePdf three ways: from image files, from pages picked out of opened PDFs,
 * and under a cancelled status. WritePdf creates square test pages from the given sides, and
 * PageSizes reads each page's width and height back for comparison. The page test also checks that
 * the built PDF leaves no hold on its source document.
 */
using Autofac;
using iTextSharp.text.pdf;
using OblaRo.Media;
using OblaRo.Services;
using OblaRo.Threading;
using SkiaSharp;
using Xunit;

namespace OblaRo.Tests.Jobs;

/// <summary>
/// PDFs made through the program's PDF toolkit (as image export, document creation and the exhibit
/// stamper make them), with the PDF builder the iTextSharp part registers.
/// </summary>
[Collection(nameof(MvxContainer))]
public class PdfBuilderJobTests : IAsyncLifetime
{
    private readonly CaseJobHost _host = new();
    private IPdfToolkit Toolkit => _host.Container.Resolve<IPdfToolkit>();

    public Task InitializeAsync() => Task.CompletedTask;

    public async Task DisposeAsync() => await _host.DisposeAsync();

    private string WritePdf(string name, params int[] pageSides)
    {
        var path = Path.Combine(_host.Folder, name);
        using var stream = File.Create(path);
        var document = new iTextSharp.text.Document();
        PdfWriter.GetInstance(document, stream);
        foreach (var side in pageSides)
        {
            // The size is set before Open or NewPage because iTextSharp applies it to the page
            // started next. The first side opens the document, and each later side starts a new
            // page.
            document.SetPageSize(new iTextSharp.text.Rectangle(side, side));
            if (!document.IsOpen()) document.Open(); else document.NewPage();
            document.Add(new iTextSharp.text.Paragraph($"{side}"));
        }
        document.Close();
        return path;
    }

    private static (float, float)[] PageSizes(string path)
    {
        // The reader is closed in finally so the output file is not left open.
        var reader = new PdfReader(path);
        try { return Enumerable.Range(1, reader.NumberOfPages).Select(n => (reader.GetPageSize(n).Width, reader.GetPageSize(n).Height)).ToArray(); }
        finally { reader.Close(); }
    }

    [Fact]
    public void Images_become_one_page_each_sized_to_the_image_in_order()
    {
        // With images of 200x100 and 60x90 pixels, the expected page sizes equal the pixel
        // dimensions, so one pixel maps to one page unit.
        var images = new[] { (200, 100), (60, 90) }.Select((size, i) =>
        {
            var path = Path.Combine(_host.Folder, $"{i}.png");
            using var bitmap = new SKBitmap(size.Item1, size.Item2);
            bitmap.Erase(SKColors.Red);
            using var file = File.Create(path);
            bitmap.Encode(file, SKEncodedImageFormat.Png, 100);
            return path;
        }).ToArray();
        var output = Path.Combine(_host.Folder, "images.pdf");
        var status = new ExecutionStatus();

        Toolkit.CreatePdf(images, output, status);

        Assert.Equal([(200f, 100f), (60f, 90f)], PageSizes(output));
        // A finished build leaves PercentComplete at 1, checked to three decimal places.
        Assert.Equal(1f, status.PercentComplete, 3);
    }

    /// <summary>
    /// Pages of two documents, interleaved as the exhibit stamper puts a stamped page back among
    /// its document's pages.
    /// </summary>
    [Fact]
    public void Pages_are_copied_in_the_given_order_across_documents()
    {
        var media = _host.Container.Resolve<IMediaContext>();
        var a = new TextSharpPdfDocument(WritePdf("a.pdf", 100, 200, 300), media);
        var b = new TextSharpPdfDocument(WritePdf("b.pdf", 400), media);
        // Page numbers are 1-based, so Page(a, 3) is a's 300-unit page.
        IPdfPage Page(TextSharpPdfDocument d, int n) => new TextSharpPdfPage(d, n, media);
        var output = Path.Combine(_host.Folder, "pages.pdf");

        // Taking pages a3, b1, a1, a2 in that order gives sides of 300, 400, 100 and 200.
        Toolkit.CreatePdf([Page(a, 3), Page(b, 1), Page(a, 1), Page(a, 2)], output, new ExecutionStatus());

        Assert.Equal([(300f, 300f), (400f, 400f), (100f, 100f), (200f, 200f)], PageSizes(output));
        // The sources are released with the builder's holds, so the stamper can replace them.
        Assert.False(a.TryHoldReferenceIfAny(out _));
    }

    [Fact]
    public void A_cancelled_status_stops_the_build()
    {
        var media = _host.Container.Resolve<IMediaContext>();
        var a = new TextSharpPdfDocument(WritePdf("a.pdf", 100), media);

        // The token is created already cancelled, and ThrowsAny also accepts subclasses such as
        // TaskCanceledException.
        Assert.ThrowsAny<OperationCanceledException>(() =>
            Toolkit.CreatePdf([new TextSharpPdfPage(a, 1, media)], Path.Combine(_host.Folder, "out.pdf"), new ExecutionStatus(new CancellationToken(true))));
    }
}
