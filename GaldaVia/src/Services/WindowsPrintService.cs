/*
 * Prints a session's media records to a Windows print queue by drawing each page into a
 * DrawingVisual and writing all pages as one XPS batch. BeginSession builds the session on the
 * print dispatcher under SyncLock, disposing any earlier pending session. Print converts the
 * session to pages, runs SubmitPrintJob on that dispatcher and disposes the session afterwards.
 * SubmitPrintJob sets the job name, collation and copy count, then calls DrawPage for each page.
 * DrawPage lays out the template's grid of cells, rotating the whole page when the template and
 * paper orientations differ. DrawRecord captures each record's image, draws the template fields
 * along the cell edges and fits the image into the space left, all in device-independent units of
 * 96 per inch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Printing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents.Serialization;
using System.Windows.Media;
using System.Windows.Xps;
using System.Windows.Xps.Serialization;
using OblaRo.Settings;

using Task = System.Threading.Tasks.Task;
using DrawingContext = System.Windows.Media.DrawingContext;
using Size = OblaRo.Spatial.Size;
using Point = OblaRo.Spatial.Point;
using Thickness = OblaRo.Spatial.Thickness;
using OblaRo.Extensions;
using OblaRo.Threading;
using OblaRo.Drawing;
using OblaRo.Devices;
using OblaRo.Collections;
using OblaRo.Comparers;
using OblaRo.Meta;
using OblaRo.Models;
using OblaRo.Spatial;
using OblaRo.ViewModels.Printing;
using OblaRo.Soda;
using OblaRo.Soda.Validation;
using OblaRo.DM;

namespace OblaRo.Services
{
    [ServiceRegistration(ServiceInstanceScope.Context, new[] { typeof(IWpfPrintService), typeof(IPrintService) })]
    public class WindowsPrintService : ServiceBase, IWpfPrintService, IPrintService
    {
        #region Classes

        // Holds the job's print ticket and gives it to the XPS writer when the writer asks for a
        // ticket, so the collation and copy count set in SubmitPrintJob travel with the job.
        private class WriterTicketEventHandler
        {
            private readonly PrintTicket _ticket;

            public WriterTicketEventHandler(PrintTicket ticket)
            {
                _ticket = ticket;
            }

            public void SetPrintTicket(object sender, WritingPrintTicketRequiredEventArgs args)
            {
                // Only the fixed-document-sequence (job-level) ticket is replaced; document and
                // page levels keep whatever the writer already supplies.
                if (args.CurrentPrintTicketLevel == PrintTicketLevel.FixedDocumentSequencePrintTicket)
                {
                    args.CurrentPrintTicket = _ticket;
                }
            }
        }

        #endregion

        #region Constructors

        // The factories are stored, not called, and the print context is resolved only on first
        // use of PrintContext; the barcode typeface is read from Application.Current resources, so
        // a WPF Application must exist when the service is built.
        public WindowsPrintService(Func<IWindowsPrinter, PrintSettings, string, IWindowsPrintSession> sessionFactory, Func<IPrintPageViewModel> pageModelFactory, Lazy<IPrintContext> printContext, Lazy<IOblaRoContext> oblaRoContext)
            : base(oblaRoContext)
        {
            _printContext = printContext;
            BarcodeTypeface = new Typeface(Application.Current.Resources["OblaRo.FontFamily.Barcode"] as FontFamily, FontStyles.Normal,
                FontWeights.Regular, FontStretches.Normal);

            SessionFactory = sessionFactory;
            PageModelFactory = pageModelFactory;
        }

        #endregion

        #region Methods

        public async Task<IPrintSession> BeginSession(IPrinter printer, PrintSettings settings, string jobNameDefault = null)
        {
            var windowsPrinter = printer as IWindowsPrinter;
            // Only IWindowsPrinter printers are accepted, since the session factory and
            // SubmitPrintJob both need the Windows print queue.
            Guard.IsNotNull(windowsPrinter, nameof(windowsPrinter));

            return await PrintContext.Dispatcher.InvokeAsyncChecked(() =>
            {
                // Creation runs on the print dispatcher while holding SyncLock, and any earlier
                // pending session is disposed first, so the service keeps at most one pending
                // session.
                using (var locker = TimedLocker.Lock(SyncLock))
                {
                    PendingSession?.Dispose();
                    var session = SessionFactory(windowsPrinter, settings, jobNameDefault);
                    PendingSession = session;
                    return session;
                }
            });
        }

        public async Task Print(IPrintSession session, IExecutionStatus status)
        {
            try
            {
                // An empty session returns before any dispatcher work, but the finally block below
                // still disposes it.
                if (session.Records.ReadOnly.Count == 0) return;
                await PrintContext.Dispatcher.InvokeAsyncChecked(async () =>
                {
                    // A new page model is built for each print job and shared by every page of
                    // that job.
                    await SubmitPrintJob(session, session.ToPages(), PageModelFactory(), status);
                });
            }
            finally
            {
                (session as IWindowsPrintSession)?.Dispose();
            }
        }

        public async Task DrawPage(PrinterPageInfo page, IPrintPageViewModelBase pageModel, DrawingVisual visual, double pixelsPerDip, IExecutionStatus status)
        {
            using (var context = await OblaRoContext.Case.Hold())
            {
                var settings = pageModel.Settings;
                // Inches become 96-per-inch units, so 8.5 x 11 inch paper becomes 816 x 1056.
                var paperSize = new Size(settings.PaperSizeInches.Width * 96f,
                    settings.PaperSizeInches.Height * 96f);

                var template = settings.Template;
                // Margins apply only when the template scales to fit; otherwise the cells span the
                // whole sheet.
                var margins = template.ScaleToFit ? settings.Margins : Thickness.Zero;

                float angle = 0f;
                var pivot = Point.Origin;
                var orientation = paperSize.Aspect.IsLandscape ? PageOrientation.Landscape : PageOrientation.Portrait;
                // The layout is done in the template's orientation on transposed paper, then
                // rotated a quarter turn back onto the physical sheet. For portrait paper 816 x
                // 1056 and a landscape template, rotating the 1056 x 816 layout by 90 about (408,
                // 408) maps its corners (0,0) and (1056,816) to (816,0) and (0,1056), exactly
                // covering the sheet; the pivot at half the short side is what makes this fit.
                if (template.Orientation != orientation)
                {
                    if (template.Orientation == PageOrientation.Portrait)
                    {
                        // Transposing from Landscape to Portrait -  rotate CCW
                        angle = -90f;
                        pivot = new Point(paperSize.Height / 2f, paperSize.Height / 2f);
                    }
                    else
                    {
                        // Transposing from Portrait to Landscape - rotate CW
                        angle = 90f;
                        pivot = new Point(paperSize.Width / 2f, paperSize.Width / 2f);
                    }

                    paperSize = paperSize.Transpose();
                }

                // Cells split the area inside the margins evenly, so 1056 wide with 96 of
                // horizontal margin and 3 columns gives 320 per cell.
                var recordSize = new Size((paperSize.Width - margins.Horizontal) / template.ColumnCount,
                    (paperSize.Height - margins.Vertical) / template.RowCount);

                // The page model gets the laid-out page size and margins back in inches.
                pageModel.SetPageSize(paperSize.Width / 96f, paperSize.Height / 96f);
                pageModel.SetPageMargin(margins.Left / 96f, margins.Top / 96f, margins.Right / 96f, margins.Bottom / 96f);

                using (var ctx = visual.RenderOpen())
                {
                    if (angle != 0f)
                    {
                        var transform = new RotateTransform(angle, pivot.X, pivot.Y);
                        if (transform.CanFreeze) transform.Freeze();
                        // The rotation is never popped; it stays in effect until the drawing
                        // context closes, so it covers every cell on the page.
                        ctx.PushTransform(transform);
                    }

                    var pen = new Pen(Brushes.Black, 1.0);
                    var paperBounds = new Rect(0, 0, paperSize.Width, paperSize.Height);
                    // Every page, including slip sheets, gets a white fill with a one-unit black
                    // outline.
                    ctx.DrawRectangle(Brushes.White, pen, paperBounds); // Keep for debugging page boundaries

                    if (!page.IsSlipSheet)
                    {
                        // Each cell gets an equal share of the page's progress, so a 2 x 3 grid
                        // gives each cell one sixth.
                        var delta = 1f / (template.RowCount * template.ColumnCount);

                        for (int r = 0; r < template.RowCount; r++)
                        {
                            for (int c = 0; c < template.ColumnCount; c++)
                            {
                                var cancellationToken = status.CancellationToken;
                                // This break leaves only the column loop, but every later cell
                                // breaks again at once, so no further records are drawn.
                                if (cancellationToken.IsCancellationRequested) break;

                                // Records fill cells row by row: with 3 columns, r = 1 and c = 2
                                // gives record 5. Cells past the page's record count stay empty,
                                // as on a partly filled last page.
                                var recordIndex = r * template.ColumnCount + c;
                                if (recordIndex >= page.Records.Count) continue;

                                var x = margins.Left + recordSize.Width * c;
                                var y = margins.Top + recordSize.Height * r;
                                var bounds = new Extent(x, y, recordSize.Width, recordSize.Height);
                                var recordBounds = await DrawRecord(recordIndex, bounds, page, pageModel, ctx, pixelsPerDip, context, status.ToRange(delta));
                            }
                        }
                    }
                }
            }
        }

        // Returns the area the image finally occupies, mapped through any rotation, or the default
        // extent when cancelled; the record number printed in fields is 1-based across the whole
        // job, so a page starting at record 12 puts cell 2 at number 15.
        public async Task<Extent> DrawRecord(int recordIndex, Extent bounds, PrinterPageInfo page, IPrintPageViewModelBase pageModel, DrawingContext ctx, double pixelsPerDip, ICaseContext caseContext, IExecutionStatus status)
        {
            var settings = pageModel.Settings;
            var template = settings.Template;
            var recordNumber = page.RecordIndex + recordIndex + 1;

            var renderer = pageModel.Content.Renderer as IBufferedCanvasRenderer;
            Guard.IsNotNull(renderer, nameof(renderer));

            var token = status.CancellationToken;
            // The capture size is a 16:9 box as tall as the cell, scaled by pixelsPerDip; a cell
            // 300 high at scale 2 gives about 1067 x 600.
            var renderSize = new Size(bounds.Height * Aspect.Ratio16x9.Ratio * (float)pixelsPerDip, bounds.Height * (float)pixelsPerDip);
            var record = ((IReadOnlyList<IMediaRecord>)page.Records)[recordIndex];
            Guard.IsNotNull(record, nameof(record));

            if (token.IsCancellationRequested) return default;

            ImageDrawing drawing = null;
            // The record's attachment is checked when it has one; audiovisual, clip, deposition
            // and designation records, and null, get no image but still get their fields.
            if (IsContentPrintable((record != null ? Record.GetAttachmentOrSelf(record, true) : null) as IMediaRecord))
            {
                // Showing the media and capturing it both run on the print dispatcher, with the
                // page model sized to the capture box first.
                drawing = await PrintContext.Dispatcher.InvokeAsyncChecked(async () =>
                {
                    pageModel.AvailableSize = renderSize;
                    await pageModel.Content.ShowMedia(record);

                    if (token.IsCancellationRequested) return null;

                    // Capture is retried up to 100 times 10 ms apart, roughly one second, before
                    // the page fails; cancellation returns null, so no image is drawn.
                    var attempts = 100;
                    ImageDrawing d = null;
                    do
                    {
                        if (token.IsCancellationRequested) return null;

                        // The loop is in case the renderer is restoring or rendering the video thumbnail.
                        d = await renderer.Capture();
                        if (d == null)
                        {
                            attempts--;
                            if (attempts <= 0)
                                throw new Exception("Failed to render page.");
                            await Task.Delay(10);
                        }
                    }
                    while (d == null);
                    // The renderer cache is cleared after each successful capture, before the next
                    // record is shown.
                    renderer.InvalidateCache();

                    return d;
                });
            }

            if (status.CancellationToken.IsCancellationRequested) return default;

            var recordBounds = bounds;
            ITransformationMatrix transform = TransformationMatrix.Identity;

            // Fields are drawn before the image and each one may shrink recordBounds, so the image
            // later fits between the top and bottom labels; text position always uses the full
            // cell bounds.
            foreach (var field in template.Fields)
            {
                var value = field.GetValue(record, recordNumber, caseContext.CaseName, out var isBarcode, settings.MaxIncludedBarcodeSegments);
                DrawField(value, field.Position, field.TextStyle, isBarcode, bounds, ref recordBounds, ctx);
            }

            if (status.CancellationToken.IsCancellationRequested) return default;

            if (drawing != null)
            {
                Guard.IsNotNull(drawing, nameof(drawing));

                var imageSource = drawing.ImageSource;
                var imageSize = new Size((float)imageSource.Width, (float)imageSource.Height);
                var imageTransform = Transform.Identity;

                if (settings.AutoRotate)
                {
                    // Need to decide if the image can be rotated to fit the record bounds better.
                    var imageRatio = imageSize.Aspect.Ratio;
                    // Each ratio compares the image aspect with the cell aspect; whichever
                    // orientation gives the quotient closest to 1 is the one used.
                    var originalRatioDiff = Math.Abs(Math.Log(imageRatio / recordBounds.Aspect.Ratio));

                    var rotatedImageRatio = imageSize.Transpose().Aspect.Ratio;
                    var rotatedRatioDiff = Math.Abs(Math.Log(rotatedImageRatio / recordBounds.Aspect.Ratio));

                    if (rotatedRatioDiff < originalRatioDiff)
                    {
                        // The image is first fitted to the upright bounds, then turned a quarter
                        // turn about the cell centre and scaled by height over width, 1.33 for a
                        // 300 x 400 cell.
                        var resizeFactor = recordBounds.Height / recordBounds.Width;
                        var rotation = new RotateTransform(-90.0, recordBounds.Center.X, recordBounds.Center.Y);
                        var scale = new ScaleTransform(resizeFactor, resizeFactor, recordBounds.Center.X, recordBounds.Center.Y);
                        var combiner = new TransformGroup();
                        combiner.Children.Add(rotation);
                        combiner.Children.Add(scale);

                        imageTransform = combiner;

                        // update bounds transform
                        var matrix = imageTransform.Value;
                        // The WPF matrix uses row vectors, so its entries are rearranged into rows
                        // (M11, M21, OffsetX) and (M12, M22, OffsetY) to apply the same mapping to
                        // the returned bounds.
                        transform = new TransformationMatrix(
                            (float)matrix.M11, (float)matrix.M21, (float)matrix.OffsetX,
                            (float)matrix.M12, (float)matrix.M22, (float)matrix.OffsetY,
                            0f, 0f, 1f);
                    }
                }

                // Recalculate the target bounds based on the image's aspect
                if (recordBounds.Aspect.Ratio < imageSize.Aspect.Ratio)
                {
                    // Lock size to width and vertically center
                    var height = recordBounds.Width / imageSize.Aspect.Ratio;
                    // A 320 x 240 cell (1.33) holding a 16:9 image gets height 180, moved down by
                    // 30 to centre it.
                    var y = (recordBounds.Height - height) / 2f;
                    recordBounds = new Extent(recordBounds.X, recordBounds.Y + y, recordBounds.Width, height);
                }
                else
                {
                    // Lock size to height and horizontally center
                    var width = recordBounds.Height * imageSize.Aspect.Ratio;
                    // A 400 x 200 cell (2.0) holding a 4:3 image gets width of about 266.7, moved
                    // right by about 66.7.
                    var x = (recordBounds.Width - width) / 2f;
                    recordBounds = new Extent(recordBounds.X + x, recordBounds.Y, width, recordBounds.Height);
                }

                // Draw with optional rotation (not sure if it will rotate the bounds outside of this scope).
                ctx.PushTransform(imageTransform);
                // The image is stretched into the fitted rectangle under the optional rotation,
                // and Pop removes only that rotation.
                ctx.DrawImage(drawing.ImageSource, recordBounds.ToRect());
                ctx.Pop();

            }
            // Progress is marked complete even when the record had no printable image.
            status.PercentComplete = 1f;

            // Finally transform the record bounds if necessary before we're done.
            var result = recordBounds.Transform(transform);
            return result;
        }

        private async Task SubmitPrintJob(IPrintSession session, IReadOnlyList<PrinterPageInfo> pages, IPrintPageViewModel pageModel, IExecutionStatus status)
        {
            // Avoids COM exceptions (tested with ghostscript PDF Writer and XPS Writer
            if (pages.Count == 0) return;

            // A job made only of slip sheets prints nothing.
            var firstPage = pages.FirstOrDefault(p => !p.IsSlipSheet);
            var lastPage = pages.LastOrDefault(p => !p.IsSlipSheet);
            if (firstPage == null || lastPage == null) return;

            var queue = ((IWindowsPrinter)session.Printer).PrintQueue;
            var settings = session.Settings;

            // The job name uses distinct L1 media ids from every record on every page, sorted with
            // IdComparer.
            var ids = pages.SelectMany(p => p.Records?.Select(r => r.FindL1Media()) ?? Array.Empty<IL1Media>())
                .WhereNotNull()
                .DistinctByEquivalence()
                .Select(m => m.Id)
                .OrderBy(m => m, IdComparer.Default)
                .ToReadOnly();

            var jobName = session.JobNameDefault;
            // A name is built only when the default is blank: a single id becomes the name,
            // several give the first and last sorted ids as a range, and with no ids the default
            // stays as it is.
            if (string.IsNullOrWhiteSpace(jobName))
            {
                if (ids.Count == 1)
                {
                    jobName = ids[0];
                }
                else if (ids.Count > 1)
                {
                    jobName = $"{jobName} - {ids[0]} to {ids[ids.Count - 1]}";
                }
            }
            queue.CurrentJobSettings.Description = jobName;

            var userTicket = queue.UserPrintTicket;
            // Collation and copy count go on the queue's user ticket, which CreateWriter hands to
            // the writer as the job-level ticket.
            userTicket.Collation = settings.IsCollated ? Collation.Collated : Collation.Uncollated;
            userTicket.CopyCount = settings.CopyCount;

            // Pages render at the printer's larger resolution axis over 96, treating an unknown
            // axis as 96 and never going below 2; 600 dpi gives 6.25, 150 dpi gives 2.
            var pageResolution = Math.Max(userTicket.PageResolution.X ?? 96, userTicket.PageResolution.Y ?? 96);
            var dpiScale = pageResolution / 96d;
            dpiScale = Math.Max(2.0, dpiScale);

            var writer = CreateWriter(queue, userTicket);
            // All pages go into one batch between BeginBatchWrite and EndBatchWrite; any failure
            // or cancellation while drawing cancels the batch and rethrows.
            var collator = writer.CreateVisualsCollator();
            collator.BeginBatchWrite();

            var pageNumber = 1;
            // Each page gets a 1 / (pages + 1) slice of progress, while the overall percent is set
            // before each page as pages done over page count.
            var progressEach = 1f / (pages.Count + 1);
            
            try
            {
                foreach (var page in pages)
                {
                    status.Message = $"Preparing page {pageNumber:N0} of {pages.Count:N0}...";
                    status.PercentComplete = (float)(pageNumber - 1) / pages.Count;
                    // Cancellation is checked before each page and throws into the catch, which
                    // cancels the batch.
                    status.ThrowIfCancellationRequested();
                    var visual = new DrawingVisual();
                    await DrawPage(page, pageModel, visual, dpiScale, status.ToRange(progressEach));
                    collator.Write(visual);
                    pageNumber++;

                    // Since pageNumber is already incremented, this collects after pages 8, 18, 28
                    // and so on.
                    if (pageNumber % 10 == 9)
                    {
                        GC.Collect();
                    }
                }
            }
            catch
            {
                collator.Cancel();
                throw;
            }
            GC.Collect();
            status.Message = $"Sending to printer...";
            await Task.Delay(250); // Give the status message time to change.

            // Ending the batch is what submits the written pages to the queue.
            collator.EndBatchWrite();
            status.PercentComplete = 1f;
        }

        // Positions a field's text at the left, centre or right of the cell's top or bottom edge,
        // and shrinks innerBounds so the image area avoids it. Sizes are measured from the cell
        // edge, not from earlier labels, so stacked labels on one edge reserve only the tallest.
        private void DrawField(string value, LabelPosition position, TextStyle textStyle, bool isBarcode, Extent printBounds, ref Extent innerBounds, DrawingContext drawingContext)
        {
            var formatted = textStyle.Format.FormatText(value);

            if (isBarcode)
            {
                // Barcode fields are 1.2 times the style's size in the barcode typeface, so 10
                // becomes 12.
                formatted.SetFontSize(textStyle.Format.FontSize * 1.2);
                formatted.SetFontTypeface(BarcodeTypeface);
            }

            // Left positions keep the cell's left edge and are not listed in the switch.
            var x = printBounds.X;
            switch (position)
            {
                case LabelPosition.TopCenter:
                case LabelPosition.BottomCenter:
                    x = printBounds.Center.X - (float)formatted.Width / 2f;
                    break;

                case LabelPosition.TopRight:
                case LabelPosition.BottomRight:
                    x = printBounds.Right - (float)formatted.Width;
                    break;
            }

            var y = printBounds.Y;
            switch (position)
            {
                case LabelPosition.TopLeft:
                case LabelPosition.TopCenter:
                case LabelPosition.TopRight:
                    // A top label 20 high in a cell whose top is 100 moves the inner top to 120
                    // and shortens it by the same 20.
                    if (printBounds.Top + formatted.Height > innerBounds.Top)
                    {
                        var top = printBounds.Top + (float)formatted.Height;
                        var height = innerBounds.Bottom - top;
                        innerBounds = new Extent(innerBounds.X, top, innerBounds.Width, height);
                    }
                    break;

                case LabelPosition.BottomLeft:
                case LabelPosition.BottomCenter:
                case LabelPosition.BottomRight:
                    // A bottom label sits on the cell's bottom edge, and the inner bottom is
                    // raised to its top when they overlap.
                    y = printBounds.Bottom - (float)formatted.Height;
                    if (y < innerBounds.Bottom)
                    {
                        var height = y - innerBounds.Top;
                        innerBounds = new Extent(innerBounds.X, innerBounds.Y, innerBounds.Width, height);
                    }
                    break;
            }

            drawingContext.DrawText(formatted, new System.Windows.Point(x, y));
        }

        private static XpsDocumentWriter CreateWriter(PrintQueue queue, PrintTicket ticket)
        {
            var writer = PrintQueue.CreateXpsDocumentWriter(queue);
            var handler = new WriterTicketEventHandler(ticket);
            // The event subscription keeps the handler, and its ticket, alive for as long as the
            // writer.
            writer.WritingPrintTicketRequired += handler.SetPrintTicket;
            return writer;
        }

        // Only non-null records outside the audiovisual, clip, deposition and designation types
        // count as printable.
        private static bool IsContentPrintable(IMediaRecord r) => (r is not Audiovisual) && (r is not AudiovisualSegment) && (r is not Clip) && (r is not Deposition) && (r is not DepositionSegment) && (r is not Designation) && (r is not null);

        #endregion

        #region Properties

        // The lazy print context is resolved on first access, not at construction.
        public IPrintContext PrintContext => _printContext.Value;
        // Holds the session last made by BeginSession; it is replaced and disposed under SyncLock
        // when the next one begins.
        protected IWindowsPrintSession PendingSession { get; set; }
        protected Func<IPrintPageViewModel> PageModelFactory { get; }
        protected Func<IWindowsPrinter, PrintSettings, string, IWindowsPrintSession> SessionFactory { get; }
        protected Typeface BarcodeTypeface { get; }
        #endregion

        #region Fields

        private readonly Lazy<IPrintContext> _printContext;

        #endregion
    }
}
