using iTextSharp.text;
using iTextSharp.text.pdf;
using OblaRo.Threading;
using PdfImage = iTextSharp.text.Image;

namespace OblaRo.Media;

/// <summary>
/// Writes one PDF through iTextSharp: a page per image, sized to the image, or the given PDF
/// pages copied in order. The status is checked for cancellation before each page, and its
/// progress moves by an equal share per page.
/// </summary>
[ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IPdfBuilder))]
public class TextSharpPdfBuilder : IPdfBuilder
{
    public void Generate(IEnumerable<string> inputImagePaths, string outputPdfPath, IExecutionStatus status)
    {
        var paths = inputImagePaths.ToList();
        float progressEach = 1f / paths.Count;

        try
        {
            using var output = new FileStream(outputPdfPath, FileMode.Create);
            var document = new Document();
            var writer = PdfWriter.GetInstance(document, output);
            document.SetMargins(0, 0, 0, 0);

            foreach (string path in paths)
            {
                status.ThrowIfCancellationRequested();

                var image = PdfImage.GetInstance(path);
                // Pixels count as points unless the image says its resolution; a 300 dpi scan
                // then keeps its paper size.
                float width = image.DpiX > 0 ? image.Width * 72f / image.DpiX : image.Width;
                float height = image.DpiY > 0 ? image.Height * 72f / image.DpiY : image.Height;

                // The page size applies to the page begun next: the first on Open, later ones on
                // NewPage.
                document.SetPageSize(new Rectangle(width, height));
                if (!document.IsOpen())
                    document.Open();
                else
                    document.NewPage();

                image.ScaleAbsolute(width, height);
                image.SetAbsolutePosition(0, 0);
                writer.DirectContent.AddImage(image);

                status.PercentComplete += progressEach;
            }

            document.Close();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            PdfExceptionHelper.HandleException(ex);
        }
    }

    public void Generate(IReadOnlyList<IPdfPage> pages, string outputPdfPath, IExecutionStatus status)
    {
        var token = status.CancellationToken;
        float progressEach = 1f / pages.Count;
        var held = new List<IDisposable>();

        try
        {
            using var output = new FileStream(outputPdfPath, FileMode.Create);
            var document = new Document();
            var copy = new PdfSmartCopy(document, output);
            document.Open();

            TextSharpPdfDocument? source = null;
            PdfReader? reader = null;
            foreach (var page in pages)
            {
                status.ThrowIfCancellationRequested();

                if (page.Document is not TextSharpPdfDocument pageDocument)
                    throw new ArgumentException("Document must be TextSharpPdfDocument");

                // Each run of pages from one document reads through a reader copy of its own, so
                // a reader the copy has let go when moving to another document is not read again.
                // The holds keep the documents open until the last page is written.
                if (pageDocument != source)
                {
                    if (!pageDocument.TryHoldReferenceIfFileExists(out var hold, out reader, token))
                        throw new FileNotFoundException("The document could not be found.", pageDocument.Path);
                    held.Add(hold!);
                    source = pageDocument;
                }

                copy.AddPage(copy.GetImportedPage(reader!, page.PageNumber));

                status.PercentComplete += progressEach;
            }

            document.Close();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            PdfExceptionHelper.HandleException(ex);
        }
        finally
        {
            foreach (var hold in held)
                hold.Dispose();
        }
    }
}
