using OblaRo.Collections;
using OblaRo.Comparers;
using OblaRo.Devices;
using OblaRo.Drawing.Effects;
using OblaRo.Drawing;
using OblaRo.Extensions;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Spatial;
using OblaRo.Threading;
using OblaRo.ViewModels.Printing;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.Linq;
using System.Printing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Documents.Serialization;
using System.Windows.Media;
using System.Windows.Xps;
using Point = OblaRo.Spatial.Point;
using Size = OblaRo.Spatial.Size;
using Thickness = OblaRo.Spatial.Thickness;
using ImageDrawing = System.Windows.Media.ImageDrawing;
using Brushes = System.Windows.Media.Brushes;

namespace OblaRo.Printing
{
    /// <summary>
    /// WPF (XPS) printing service implementation that rasterizes print pages and uses
    /// the Windows XPS print pipeline to output files to printer devices.
    /// </summary>
    [ServiceRegistration(
        ServiceInstanceScope.AutoActivate,
        new[]
        {
            typeof(IWpfPrintService),
            typeof(IPrintService)
        }
    )]
    public class WindowsPrintService
        : ServiceBase
        , IWpfPrintService
    {
        /// <summary>
        /// Holds lazy reference to the print context dependency.
        /// </summary>
        private readonly Lazy<IPrintContext> _printContext;

        /// <summary>
        /// Creates a new instance of the <see cref="WindowsPrintService" /> class.
        /// </summary>
        /// <param name="sessionFactory">
        /// Factory for creating a new printing session.
        /// </param>
        /// <param name="pageModelFactory">
        /// Factory for creating a new canvas view model to use in rasterizing print pages.
        /// </param>
        /// <param name="printContext">
        /// Display context to use for rasterizing canvas content.
        /// </param>
        /// <param name="oblaRoContext">
        /// Application root context.
        /// </param>
        public WindowsPrintService(
            Func<IWindowsPrinter, PrintSettings, string, IWindowsPrintSession> sessionFactory,
            Func<IPrintPageViewModel> pageModelFactory,
            Lazy<IPrintContext> printContext,
            Lazy<IOblaRoContext> oblaRoContext)
            : base(oblaRoContext)
        {
            _printContext = printContext;
            var fontFamily = Application.Current.Resources["OblaRo.FontFamily.Barcode"] as FontFamily;
            BarcodeTypeface = new Typeface(fontFamily,
                FontStyles.Normal,
                FontWeights.Regular,
                FontStretches.Normal);
            SessionFactory = sessionFactory;
            PageModelFactory = pageModelFactory;
        }

        #region Public Methods

        /// <summary>
        /// Begins a new print session for the given printer and print settings values.
        /// </summary>
        /// <param name="printer">
        /// Handle for the printer device to use.
        /// </param>
        /// <param name="settings">
        /// Printing settings to use during the session.
        /// </param>
        /// <param name="jobNameDefault">
        /// Default name to use for the print job if no name is specified.
        /// </param>
        /// <returns>
        /// A print session object that can be used to submit print jobs to the printer device
        /// or to inspect printer handling.
        /// </returns>
        /// <exception cref="System.ArgumentNullException">
        /// printer was null -or- settings was null.
        /// </exception>
        public async Task<IPrintSession> BeginSession(IPrinter printer, PrintSettings settings, string jobNameDefault = null)
        {
            var windowsPrinter = printer as IWindowsPrinter;
            Guard.IsNotNull(windowsPrinter, nameof(windowsPrinter));

            // Session creation runs on the print dispatcher under the lock, so only one pending
            // session exists at a time; an earlier one is disposed first.
            return await PrintContext.Dispatcher.InvokeAsyncChecked(() =>
            {
                using (var @lock = TimedLocker.Lock(SyncLock))
                {
                    PendingSession?.Dispose();
                    var session = SessionFactory(windowsPrinter, settings, jobNameDefault);
                    PendingSession = session;
                    return session;
                }
            });
        }

        /// <summary>
        /// Prints the given print job, using the given session context.
        /// </summary>
        /// <param name="session">
        /// Printer and settings context to use to complete the print.
        /// </param>
        /// <param name="status">
        /// Execution status to use to track the progress of the print job.
        /// </param>
        public async Task Print(IPrintSession session, IExecutionStatus status)
        {
            try
            {
                // All rendering runs on the print dispatcher because the visuals and page model
                // belong to that thread.
                await PrintContext.Dispatcher.InvokeAsyncChecked(async () =>
                {
                    var pages = PrintContext.GetPageInfo(session, status);
                    if (pages.Count == 0)
                    {
                        return;
                    }

                    // Each job of the session goes to the printer as its own print job, with the
                    // pages laid out for it.
                    var pageModel = PageModelFactory();
                    var jobs = session.Jobs.ReadOnly;
                    foreach (var job in jobs)
                    {
                        await SubmitPrintJob(job, pages.ToReadOnly(p => p.Job == job), session, pageModel, status.ToRange(1f / jobs.Count));
                    }
                });
            }
            finally
            {
                // The session is disposed whether printing succeeds, is cancelled or throws.
                if (session is IWindowsPrintSession windowsSession)
                {
                    windowsSession.Dispose();
                }
            }
        }

        /// <summary>
        /// Draws a printable page to the given drawing visual at the given scale.
        /// </summary>
        /// <param name="page">
        /// Print job page to get print records from for each cell on the page.
        /// </param>
        /// <param name="pageModel">
        /// Page context model to use to rasterize the resulting printable images.
        /// </param>
        /// <param name="visual">
        /// WPF drawing visual to draw the resulting printable page to.
        /// </param>
        /// <param name="pixelsPerDip">
        /// Device-independent scaling factor.
        /// </param>
        /// <param name="status">
        /// Execution status context to use to monitor task progress.
        /// </param>
        public async Task DrawPage(PrintJobPage page, IPrintPageViewModelBase pageModel, DrawingVisual visual, double pixelsPerDip, IExecutionStatus status)
        {
            if (!OblaRoContext.Case.TryHold(out var context))
            {
                throw new CaseNotAvailableException();
            }
            using (context)
            {
                var settings = pageModel.Settings;
                var paperDisplaySize = new Size(
                    settings.PaperSizeInches.Width * 96f,
                    settings.PaperSizeInches.Height * 96f);

                var template = settings.Template;
                // Page margins apply only to scale-to-fit templates; any other template lays its
                // cells edge to edge across the whole page.
                var cellMargins = template.ScaleToFit ? settings.Margins : Thickness.Zero;

                var rotationAngle = 0f;
                var rotationCenter = Point.Origin;

                var targetOrientation = paperDisplaySize.Aspect.IsLandscape ?
                    PageOrientation.Landscape :
                    PageOrientation.Portrait;
                if (template.Orientation != targetOrientation)
                {
                    if (template.Orientation == PageOrientation.Portrait)
                    {
                        rotationAngle = -90;
                        // Rotating -90 degrees about (h/2, h/2), where h is the transposed width,
                        // puts the transposed page at the paper's origin. For 11 x 8.5 inch
                        // landscape paper (1056 x 816 DIP), the center is (408, 408) and the
                        // portrait grid is 816 wide by 1056 tall.
                        rotationCenter = new Point(paperDisplaySize.Height / 2, paperDisplaySize.Height / 2);
                    }
                    else
                    {
                        rotationAngle = 90;
                        // Mirrors the portrait case. Rotating +90 degrees about (w/2, w/2), where
                        // w is the paper width, maps the transposed landscape layout back onto
                        // portrait paper.
                        rotationCenter = new Point(paperDisplaySize.Width / 2, paperDisplaySize.Width / 2);
                    }
                    // Width and height swap so the grid is laid out in the template's own
                    // orientation; the rotation pushed below maps it back onto the physical paper.
                    paperDisplaySize =  paperDisplaySize.Transpose();
                }

                // Each cell takes an equal share of the area inside the margins. For example, 816
                // DIP of width with 96 DIP of horizontal margin over 3 columns gives cells 240 DIP
                // wide.
                var cellSizeEach = new Size(
                    (paperDisplaySize.Width - cellMargins.Horizontal) / template.ColumnCount,
                    (paperDisplaySize.Height - cellMargins.Vertical) / template.RowCount);
                // The page model takes inches, so DIP values are divided by 96 again.
                pageModel.SetPageSize(paperDisplaySize.Width / 96, paperDisplaySize.Height / 96);
                pageModel.SetPageMargin(cellMargins.Left / 96, cellMargins.Top / 96, cellMargins.Right / 96, cellMargins.Bottom / 96);

                using (var dc = visual.RenderOpen())
                {
                    if (rotationAngle != 0)
                    {
                        var rotate = new RotateTransform(rotationAngle, rotationCenter.X, rotationCenter.Y);
                        if (rotate.CanFreeze)
                        {
                            rotate.Freeze();
                        }
                        dc.PushTransform(rotate);
                    }
                    var borderPen = new Pen(Brushes.Black, 1);
                    dc.DrawRectangle(
                        Brushes.White,
                        null,
                        new Rect(0, 0, paperDisplaySize.Width, paperDisplaySize.Height));

                    // Slip sheets are printed as blank white pages, with no cells and no progress
                    // steps.
                    if (page.IsSlipSheet)
                    {
                        return;
                    }

                    // main page content
                    var progressEach = 1f / (template.RowCount * template.ColumnCount);
                    for (var row = 0; row < template.RowCount; ++row)
                    {
                        for (var col = 0; col < template.ColumnCount; ++col)
                        {
                            var token = status.CancellationToken;
                            if (token.IsCancellationRequested)
                            {
                                return;
                            }

                            // Records fill the grid row by row, left to right. Once the page's
                            // records run out, the remaining cells stay blank.
                            var recordIndex = row * template.ColumnCount + col;
                            if (recordIndex >= page.Records.Count)
                            {
                                // indicate blank cell
                                continue;
                            }

                            var innerLeft = cellMargins.Left + cellSizeEach.Width * col;
                            var innerTop = cellMargins.Top + cellSizeEach.Height * row;
                            var innerBounds = new Extent(innerLeft, innerTop, cellSizeEach.Width, cellSizeEach.Height);
                            await DrawRecord(
                                recordIndex, innerBounds, page,
                                pageModel,
                                dc, pixelsPerDip,
                                context,
                                status.ToRange(progressEach));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Draws the print content for the record at the given index within the respective
        /// print job page.
        /// </summary>
        /// <param name="recordIndexOnPage">
        /// Zero-based index of the record on the page.
        /// </param>
        /// <param name="bounds">
        /// Region available to the record for printing on the page.
        /// </param>
        /// <param name="page">
        /// Print job page to retrieve the record from.
        /// </param>
        /// <param name="pageModel">
        /// Canvas page model to use for rasterization of the content.
        /// </param>
        /// <param name="ctx">
        /// Drawing context to use to draw the record content to.
        /// </param>
        /// <param name="pixelsPerDip">
        /// Target scaling factor to use for composing the print output document.
        /// </param>
        /// <param name="caseContext">
        /// Application context to use to draw masking.
        /// </param>
        /// <param name="status">
        /// Execution status context to use to monitor task progress.
        /// </param>
        public async Task<Extent> DrawRecord(
            int recordIndexOnPage, Extent bounds,
            PrintJobPage page,
            IPrintPageViewModelBase pageModel,
            DrawingContext ctx,
            double pixelsPerDip,
            ICaseContext caseContext, IExecutionStatus status)
        {
            var state = new State();
            state.pageModel = pageModel;
            state.token = status.CancellationToken;

            var settings = state.pageModel.Settings;
            var template = settings.Template;
            // Numbering continues across pages from the page's first record index, so labels
            // number records across the whole job rather than per page.
            var cellIndex = page.FirstRecordIndex + recordIndexOnPage + 1; // 1-based index

            // draw rasterized version of record content
            state.renderer = state.pageModel.Content.Renderer as IBufferedCanvasRenderer;
            Guard.IsNotNull(state.renderer, nameof(state.renderer));

            // update page layout so rendered content can maintain proper aspect
            var usableAspect = Aspect.Ratio16x9;
            // The render target is always 16:9 at the cell's height, scaled to device pixels. For
            // a 300 DIP cell at factor 2, that is about 1067 x 600 pixels, whatever the cell's
            // width.
            state.renderSize = new Size(bounds.Height * usableAspect.Ratio * (float)pixelsPerDip, bounds.Height * (float)pixelsPerDip);

            state.record = page.Records[recordIndexOnPage];
            Guard.IsNotNull(state.record, nameof(state.record));
            if (state.token.IsCancellationRequested)
            {
                return default(Extent);
            }
            ImageDrawing drawing = null;
            // Audiovisual, deposition, clip and designation records, and a null record, get no
            // image; only their labels are drawn.
            if (IsContentPrintable(state.record?.GetAttachmentOrSelf()))
            {
                // Showing and capturing the media run on the print context dispatcher, which owns
                // the page model's canvas.
                drawing = await _printContext.Value.Dispatcher.InvokeAsyncChecked(state.Prepare);
            }

            if (state.token.IsCancellationRequested)
            {
                return default(Extent);
            }

            // draw fields and track free print area
            var printBounds = bounds;
            var transform = TransformationMatrix.Identity;
            // Each label shrinks printBounds from the top or bottom, so the image fits into the
            // space left after all fields are placed.
            foreach (var field in template.Fields)
            {
                var value = field.GetValue(state.record, cellIndex, caseContext.CaseName, out var isBarcode, settings.MaxIncludedBarcodeSegments);
                DrawField(value, field.Position, field.TextStyle, isBarcode, bounds, ref printBounds, ctx, pixelsPerDip);
            }

            if (state.token.IsCancellationRequested)
            {
                return default(Extent);
            }
            if (drawing != null)
            {
                Guard.IsNotNull(drawing, nameof(drawing));

                // draw final drawing
                var imageSource = drawing.ImageSource;
                var imageSize = new Spatial.Size((float)imageSource.Width, (float)imageSource.Height);
                Transform transformMatrix = Transform.Identity;
                // This rotates only when the rotated image's aspect ratio is closer to the free
                // area's aspect ratio than the unrotated one.
                if (settings.AutoRotate)
                {
                    // wide drawings can be auto-rotated to fill the available space better
                    var targetAspectRatio = imageSize.Aspect.Ratio / printBounds.Aspect.Ratio;
                    var rotateAspectRatio = imageSize.Transpose().Aspect.Ratio / printBounds.Aspect.Ratio;
                    if (Math.Max(rotateAspectRatio, 1 / rotateAspectRatio) < Math.Max(targetAspectRatio, 1 / targetAspectRatio))
                    {
                        // After a -90 degree turn, the box's width runs along the height. Scaling
                        // by height/width makes the rotated box fit again; a 200 x 100 box is
                        // scaled by 0.5.
                        var scale = printBounds.Height / printBounds.Width;
                        var rotate = new RotateTransform(-90, printBounds.Center.X, printBounds.Center.Y);
                        var scaleTransform = new ScaleTransform(scale, scale, printBounds.Center.X, printBounds.Center.Y);
                        var group = new TransformGroup();
                        group.Children.Add(rotate);
                        group.Children.Add(scaleTransform);
                        transformMatrix = group;
                        var matrix = transformMatrix.Value;
                        // The same rotate-and-scale matrix is kept in the library's type, so the
                        // returned extent reports where the image really lands.
                        transform = new TransformationMatrix(
                            (float)matrix.M11, (float)matrix.M21, (float)matrix.OffsetX,
                            (float)matrix.M12, (float)matrix.M22, (float)matrix.OffsetY,
                                       0f,                0f,                   1f);
                    }
                }
                // The image is letterboxed to keep its aspect. A 2:1 image in a 100 x 100 area
                // becomes 100 x 50, offset 25 from the top.
                if (printBounds.Aspect.Ratio < imageSize.Aspect.Ratio)
                {
                    var height = printBounds.Width / imageSize.Aspect.Ratio;
                    var topOffset = (printBounds.Height - height) / 2;
                    printBounds = new Extent(
                        printBounds.X, printBounds.Y + topOffset,
                        printBounds.Width, height);
                }
                else
                {
                    var width = printBounds.Height * imageSize.Aspect.Ratio;
                    var leftOffset = (printBounds.Width - width) / 2;
                    printBounds = new Extent(
                        printBounds.X + leftOffset, printBounds.Y,
                        width, printBounds.Height);
                }
                ctx.PushTransform(transformMatrix);
                ctx.DrawImage(drawing.ImageSource, printBounds.ToRect());
                ctx.Pop();
            }
            status.PercentComplete = 1f;
            // The result is the image area in page coordinates. It is default when the work is
            // cancelled, and the label-reduced cell area when there is no image.
            return printBounds.Transform(transform);
        }

        #endregion Public Methods

        #region Private Methods

        /// <summary>
        /// Renders each page of the job and writes the pages to the printer queue.
        /// </summary>
        /// <param name="job">
        /// Job to print.
        /// </param>
        /// <param name="pages">
        /// Collection of print job pages describing the job.
        /// </param>
        /// <param name="session">
        /// Session information to use for printing (i.e. printer, settings).
        /// </param>
        /// <param name="status">
        /// Execution status to use to track the progress of the print job.
        /// </param>
        /// <returns>
        /// A task to wait on for completion.
        /// </returns>
        private async Task SubmitPrintJob(IPrintJob job, IReadOnlyList<PrintJobPage> pages, IPrintSession session, IPrintPageViewModel pageModel, IExecutionStatus status)
        {
            if (pages.Count == 0)
            {
                return;
            }

            // A job made only of slip sheets prints nothing.
            var firstPage = pages.FirstOrDefault(p => !p.IsSlipSheet);
            var lastPage = pages.LastOrDefault(p => !p.IsSlipSheet);
            if (firstPage == null || lastPage == null) return;

            var printer = (IWindowsPrinter)session.Printer;
            var printQueue = printer.PrintQueue;
            var settings = session.Settings;

            // This is the distinct set of top-level media ids over all records, sorted with the id
            // comparer, and it names the job.
            var uniqueIds = pages.SelectMany(p => p.Records?.Select(r => r.FindL1Media()) ?? Array.Empty<IL1Media>())
                                           .WhereNotNull()
                                           .DistinctByEquivalence()
                                           .Select(m => m.Id);
            var headerSegment = uniqueIds
                                       .OrderBy(m => m, IdComparer.Default)
                                       .ToReadOnly();
            // set the default print job description if none specified
            var jobName = job.Name;
            if (string.IsNullOrWhiteSpace(jobName))
            {
                if (headerSegment.Count == 1)
                {
                    jobName = headerSegment[0];
                }
                else if (headerSegment.Count > 1)
                {
                    // With several ids, the default name is the first id in sort order, "to", and
                    // the last one.
                    jobName = headerSegment[0] + " to " + headerSegment[headerSegment.Count - 1];
                }
            }
            // With no name and no ids, the description is set to the empty or whitespace job name
            // as it stands.
            printQueue.CurrentJobSettings.Description = jobName;

            var jobSettings = printQueue.UserPrintTicket;
            jobSettings.Collation = settings.IsCollated ? Collation.Collated : Collation.Uncollated;
            jobSettings.CopyCount = settings.CopyCount;

            // WPF measures in device-independent units of 1/96 inch, so this is printer dots per
            // DIP; a 600x300 dpi ticket gives 600/96 = 6.25. A missing axis counts as 96.
            var pixelsPerDip = Math.Max(jobSettings.PageResolution.X ?? 96, jobSettings.PageResolution.Y ?? 96) / 96d;
            // The factor never goes below 2, so even a 96 dpi or unreported resolution renders
            // record images at twice DIP size.
            pixelsPerDip = Math.Max(2, pixelsPerDip);

            // write the print job
            var writer = CreateWriter(printQueue, jobSettings);

            var collator = writer.CreateVisualsCollator();
            collator.BeginBatchWrite();
            try
            {
                var pageNumber = 1;
                // Progress has one more step than there are pages, which leaves room for the
                // hand-off to the printer.
                float progressEach = 1f / (pages.Count + 1);
                foreach (var page in pages)
                {
                    status.Message = $"Preparing page {pageNumber:N0} of {pages.Count:N0}...";
                    status.PercentComplete = (float)(pageNumber - 1) / pages.Count;
                    // Cancellation between pages throws. Inside a page it only stops drawing, and
                    // the partly drawn visual is still written.
                    status.ThrowIfCancellationRequested();

                    var visual = new DrawingVisual();
                    await DrawPage(page, pageModel, visual, pixelsPerDip, status.ToRange(progressEach));
                    collator.Write(visual);

                    ++pageNumber;
                    // keep it in check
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

            // hand off to printer
            status.Message = "Sending to printer...";
            // A short pause gives the status message a chance to show before EndBatchWrite blocks
            // while spooling.
            await Task.Delay(TimeSpan.FromMilliseconds(250));
            collator.EndBatchWrite();
            status.PercentComplete = 1f;
        }

        private void DrawField(string value, LabelPosition position, TextStyle textStyle, bool isBarcode, Extent printBounds, ref Extent innerBounds, DrawingContext drawingContext, double pixelsPerDip)
        {
            var formattedText = textStyle.Format.FormatText(value, pixelsPerDip);
            if (isBarcode)
            {
                // Barcode text is drawn 1.2 times larger than the style's size, using the barcode
                // typeface.
                formattedText.SetFontSize(textStyle.Format.FontSize * 1.2);
                formattedText.SetFontTypeface(BarcodeTypeface);
            }

            var textLeft = printBounds.X;
            switch (position)
            {
                case LabelPosition.TopCenter:
                case LabelPosition.BottomCenter:
                    textLeft = printBounds.Center.X - (float)formattedText.Width / 2;
                    break;
                case LabelPosition.TopRight:
                case LabelPosition.BottomRight:
                    textLeft = printBounds.Right - (float)formattedText.Width;
                    break;
                case LabelPosition.TopLeft:
                default:
                    break;
            }
            var textTop = printBounds.Y;
            switch (position)
            {
                case LabelPosition.TopLeft:
                case LabelPosition.TopCenter:
                case LabelPosition.TopRight:
                    // A top label reserves its height from the cell's top edge. The free area's
                    // top moves down only if the label reaches past it.
                    if (printBounds.Top + formattedText.Height > innerBounds.Top)
                    {
                        var topEdge = printBounds.Top + (float)formattedText.Height;
                        var height = innerBounds.Bottom - topEdge;
                        innerBounds = new Extent(innerBounds.X, topEdge, innerBounds.Width, height);
                    }
                    break;
                case LabelPosition.BottomLeft:
                case LabelPosition.BottomCenter:
                case LabelPosition.BottomRight:
                    // A bottom label sits flush with the cell's bottom edge, and the free area is
                    // cut off at the label's top.
                    textTop = printBounds.Bottom - (float)formattedText.Height;
                    if (textTop < innerBounds.Bottom)
                    {
                        var height = textTop - innerBounds.Top;
                        innerBounds = new Extent(innerBounds.X, innerBounds.Y, innerBounds.Width, height);
                    }
                    break;
                default:
                    break;
            }

            drawingContext.DrawText(formattedText, new System.Windows.Point(textLeft, textTop));
        }
        #endregion Private Methods

        #region Private Types

        /// <summary>
        /// Simple handler implementation for setting the print ticket on a print job.
        /// </summary>
        private class WriterTicketEventHandler
        {
            private readonly PrintTicket _ticket;

            public WriterTicketEventHandler(PrintTicket ticket)
            {
                _ticket = ticket;
            }

            public void SetPrintTicket(object sender, WritingPrintTicketRequiredEventArgs args)
            {
                // Only the document-level ticket is replaced, so the chosen copies and collation
                // apply once to the whole job.
                if (args.CurrentPrintTicketLevel == System.Windows.Xps.Serialization.PrintTicketLevel.FixedDocumentPrintTicket)
                {
                    args.CurrentPrintTicket = _ticket;
                }
            }
        }

        /// <summary>
        /// Holds the state needed to render a single record on the print context dispatcher.
        /// </summary>
        private sealed class State
        {
            public IPrintPageViewModelBase pageModel;
            public Size renderSize;
            public IMediaRecord record;
            public CancellationToken token;
            public IBufferedCanvasRenderer renderer;

            public async Task<ImageDrawing> Prepare()
            {
                pageModel.AvailableSize = renderSize;
                await pageModel.Content.ShowMedia(record, false, Transition.None);
                if (token.IsCancellationRequested)
                {
                    return null;
                }
                // Capture can return null before the content is ready. This retries up to 100
                // times, 10 ms apart, which is about a second, then throws.
                int tries = 100;
                ImageDrawing drawing;
                do
                {
                    if (token.IsCancellationRequested)
                    {
                        return null;
                    }
                    drawing = await renderer.Capture();
                    if (drawing == null)
                    {
                        --tries;
                        if (tries <= 0)
                            throw new Exception("Failed to render page.");
                        await Task.Delay(10);
                    }
                } while (drawing == null);
                // The cache is cleared after each capture so the next record does not reuse this
                // image.
                renderer.InvalidateCache();
                return drawing;
            }
        }

        private static XpsDocumentWriter CreateWriter(PrintQueue queue, PrintTicket ticket)
        {
            var writer = PrintQueue.CreateXpsDocumentWriter(queue);
            var handler = new WriterTicketEventHandler(ticket);
            writer.WritingPrintTicketRequired += handler.SetPrintTicket;
            return writer;
        }

        #endregion Private Types

        #region Private Static Methods

        private static bool IsContentPrintable(IMediaRecord r)
        {
            return !(
                r is Audiovisual ||
                r is AudiovisualSegment ||
                r is Clip ||
                r is Deposition ||
                r is DepositionSegment ||
                r is Designation ||
                r == null);
        }

        #endregion Private Static Methods

        #region Protected Properties

        /// <summary>
        /// Gets or sets a reference to the pending print session that has not yet been sent
        /// to the printer device to print.
        /// </summary>
        protected IWindowsPrintSession PendingSession { get; set; }

        /// <summary>
        /// Holds the callback handler for creating new print page context models.
        /// </summary>
        protected Func<IPrintPageViewModel> PageModelFactory { get; }

        /// <summary>
        /// Holds the callback handler for creating new print sessions.
        /// </summary>
        protected Func<IWindowsPrinter, PrintSettings, string, IWindowsPrintSession> SessionFactory { get; }

        protected Typeface BarcodeTypeface { get; }
        #endregion Protected Properties

        #region IPrintService Implementation

        /// <summary>
        /// Gets the display context in which printer requests are performed.
        /// </summary>
        public IPrintContext PrintContext => _printContext.Value;

        #endregion IPrintService Implementation
    }
}
