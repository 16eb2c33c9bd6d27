/*
 * Lays out a print session's records on pages and streams those pages to a Windows print queue.
 * BeginSession creates the session on the print context's dispatcher and replaces any earlier
 * pending session. Print asks the print context for page info, splits it into batches wherever
 * JobIndex changes, and hands each batch to SubmitPrintJob. SubmitPrintJob sets up the queue's
 * ticket, draws each page into a DrawingVisual with DrawPage, and writes it through a visuals
 * collator. DrawPage splits the page into a grid of template cells, and DrawRecord fills each cell
 * with field text and, for printable media, an image captured from the page view model's renderer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Printing;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Documents.Serialization;
using System.Windows.Media;
using OblaRo.Collections;
using OblaRo.Comparers;
using OblaRo.Devices;
using OblaRo.Drawing;
using OblaRo.Drawing.Effects;
using OblaRo.Extensions;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Spatial;
using OblaRo.Threading;
using OblaRo.Utilities;
using OblaRo.ViewModels.Printing;
using OblaRo.Windows.Devices;
using OblaRo.Windows.Extensions;
using Humanizer;

using static OblaRo.Threading.DispatcherExtensions;

using Point = OblaRo.Spatial.Point;
using Size = OblaRo.Spatial.Size;
using Thickness = OblaRo.Spatial.Thickness;

namespace OblaRo.Windows.Services
{
    [ServiceRegistration( ServiceInstanceScope.SingleInstance, new[] { typeof( IPrintService ) } )]
    public partial class PrintService : ServiceBase, IPrintService
    {
        #region WriterTicketEventHandler Class

        // Keeps one PrintTicket and hands it to an XPS serialization writer when the writer asks
        // for a ticket.
        private class WriterTicketEventHandler
        {
            public WriterTicketEventHandler(PrintTicket ticket)
            {
                _ticket = ticket;
            }

            #region Data Members

            private PrintTicket _ticket;

            #endregion

            #region Methods

            /// <summary>
            /// Reacts only at the fixed-document-sequence level, so document-level and page-level
            /// ticket requests keep whatever ticket the writer already has.
            /// </summary>
            public void SetPrintTicket( Object sender, WritingPrintTicketRequiredEventArgs args )
            {
                const System.Windows.Xps.Serialization.PrintTicketLevel printTicketLevel = System.Windows.Xps.Serialization.PrintTicketLevel.FixedDocumentSequencePrintTicket;

                if (args.CurrentPrintTicketLevel == printTicketLevel)
                {
                    args.CurrentPrintTicket = _ticket;
                }
            }

            #endregion
        }

        #endregion

        // The print context is lazy and is resolved on the first read of PrintContext. The two
        // factories are called again for every session and every Print call.
        public PrintService(
            Func<IWindowsPrinter, PrintSettings, String, IWindowsPrintSession> sessionFactory,
            Func<IPrintPageViewModel> pageModelFactory,
            Lazy<IPrintContext> printContext,
            Lazy<IOblaRoContext> oblaRoContext)
            : base( oblaRoContext )
        {
            _printContext = printContext;

            const String barcodeFontResourceKey = "OblaRo.FontFamily.Barcode";
            // Reads the barcode font from the running WPF application's resources. The as cast
            // gives null if the key holds something other than a FontFamily.
            var barcodeFontFamily = Application.Current.Resources[barcodeFontResourceKey] as FontFamily;

            BarcodeTypeface = new Typeface(barcodeFontFamily, FontStyles.Normal, FontWeights.Regular, FontStretches.Normal);

            SessionFactory = sessionFactory;
            PageModelFactory = pageModelFactory;
        }

        #region IPrintService Members

        /// <remarks>
        /// This method runs in a background context.
        /// </remarks>
        public async Task<IPrintSession> BeginSession(IPrinter printer, PrintSettings settings, String jobNameDefault = null)
        {
            var windowsPrinter = printer as IWindowsPrinter;

            // Rejects both a null printer and a printer that does not implement IWindowsPrinter.
            Guard.IsNotNull( windowsPrinter, nameof( windowsPrinter ) );

            // Runs on the print context's dispatcher while holding SyncLock. Any previous pending
            // session is disposed before the new one is stored, so at most one pending session
            // exists at a time.
            var session = await PrintContext.Dispatcher.InvokeAsyncChecked( () => {
                using (var locker = TimedLocker.Lock( SyncLock ))
                {
                    PendingSession?.Dispose();

                    return PendingSession = SessionFactory( windowsPrinter, settings, jobNameDefault );
                }
            } );

            return session;
        }

        /// <remarks>
        /// This method runs in a background context.
        /// </remarks>
        public async Task Print(IPrintSession session, IExecutionStatus status)
        {
            try
            {
                // An empty record list returns before any dispatcher work. The outer finally still
                // disposes the session.
                var records = session.Records.ReadOnly;

                if (records.Count == 0) return;

                // All layout and submission happens inside one dispatcher call. The page view
                // model is created, used and released there and is shared by every job in this
                // call.
                await PrintContext.Dispatcher.InvokeAsyncChecked( async () =>
                {
                    var page = PageModelFactory();

                    // Copy print settings into page view model.
                    session.Settings.CopyTo( page.Settings, false );

                    try
                    {
                        // The view model stays registered only while pages are produced. The
                        // finally unregisters it on success, on cancellation and on any exception.
                        PrintContext.RegisterViewModel( page );

                        // Consecutive pages with the same JobIndex become one job. For example,
                        // JobIndex values 0,0,1,1,1 give two batches of 2 and 3 pages and a
                        // jobCount of 2. A JobIndex that shows up again later starts a further
                        // job.
                        var pageInfo = PrintContext.GetPageInfo( session, status );

                        if (pageInfo.Count == 0) return;

                        var batch = new List<PrinterPageInfo>();
                        var jobIndex = pageInfo[0].JobIndex;
                        var jobCount = 1;

                        foreach (var p in pageInfo)
                        {
                            if (p.JobIndex != jobIndex)
                            {
                                jobCount++;

                                // Awaited before batch.Clear because the same list is reused for
                                // the next group.
                                await SubmitPrintJob( session, batch, page, status );

                                jobIndex = p.JobIndex;
                                batch.Clear();
                            }

                            batch.Add( p );
                        }

                        // The loop submits only when JobIndex changes, so the final group is sent
                        // here.
                        if (batch.Count > 0)
                        {
                            await SubmitPrintJob( session, batch, page, status );
                        }

                        // jobCount counts groups, including groups that SubmitPrintJob skips
                        // because they hold only slip sheets. ToQuantity turns 2 into "2 jobs".
                        status.Message = $"Submitted {"job".ToQuantity( jobCount )} to '{session.Printer.Name}'.";
                    }
                    catch (PrintingCanceledException ex)
                    {
                        // Cancellation is logged and swallowed, so Print completes normally. Any
                        // other exception propagates after the finally blocks run.
                        Log.Info( $"Print cancelled: {ex.Message}" );
                    }
                    finally
                    {
                        PrintContext.UnregisterViewModel( page );

                        page.Content = null;
                    }
                } );
            }
            finally
            {
                (session as IWindowsPrintSession)?.Dispose();
            }
        }

        #endregion

        // The last session created by BeginSession. It is replaced only under SyncLock on the
        // dispatcher.
        protected IWindowsPrintSession PendingSession {get; set;}
        protected Func<IPrintPageViewModel> PageModelFactory {get;}
        protected Func<IWindowsPrinter, PrintSettings, String, IWindowsPrintSession> SessionFactory {get;}
        protected Typeface BarcodeTypeface {get;}

        public IPrintContext PrintContext
        {
            get { return _printContext.Value; }
        }

        public async Task DrawPage(PrinterPageInfo page, IPrintPageViewModelBase pageModel, DrawingVisual visual, Double pixelsPerDip, IExecutionStatus status)
        {
            // The case context is held for the whole page and passed to every DrawRecord call, so
            // every cell on the page uses the same case name.
            using (var caseContext = OblaRoContext.Case.Hold())
            {
                var settings = pageModel.Settings;
                // Layout units are 1/96 inch. A paper size of 8.5×11 inches gives 816×1056.
                var pageSize = new Size(settings.PaperSizeInches.Width * 96, settings.PaperSizeInches.Height * 96);
                var template = settings.Template;
                // Margins apply only when the template scales to fit. Otherwise the cell grid
                // covers the whole paper.
                var margins = template.ScaleToFit ? settings.Margins : Thickness.Zero;

                Single rotateDegrees = 0;
                Point rotateOrigin = Point.Origin;
                var pageOrientation = pageSize.Aspect.IsLandscape ? PageOrientation.Landscape : PageOrientation.Portrait;

                // When the template orientation differs from the paper's, the whole page is
                // rotated and the size is swapped, so the layout code works in template
                // orientation. For portrait 816×1056 paper with a landscape template, rotating
                // +90° about (408,408) maps the 1056×816 layout area onto the paper: (0,0) goes to
                // (816,0) and (1056,816) goes to (0,1056).
                if (template.Orientation != pageOrientation)
                {
                    if (template.Orientation == PageOrientation.Landscape)
                    {
                        rotateDegrees = +90;
                        rotateOrigin = new Point( pageSize.Width / 2, pageSize.Width / 2 );
                    }
                    else
                    {
                        rotateDegrees = -90;
                        rotateOrigin = new Point( pageSize.Height / 2, pageSize.Height / 2 );
                    }

                    pageSize = pageSize.Transpose();
                }

                // Each cell is an equal share of the area left after margins. For example, 816
                // wide minus 96 of horizontal margin across 3 columns gives cells 240 wide.
                var cellSize = new Size(
                    (pageSize.Width - margins.Horizontal) / template.ColumnCount,
                    (pageSize.Height - margins.Vertical) / template.RowCount);

                // The view model receives the page size and margins back in inches.
                pageModel.SetPageSize( pageSize.Width / 96, pageSize.Height / 96 );
                pageModel.SetPageMargin( margins.Left / 96, margins.Top / 96, margins.Right / 96, margins.Bottom / 96 );

                using (var ctx = visual.RenderOpen())
                {
                    if (rotateDegrees != 0)
                    {
                        var rotate = new RotateTransform( rotateDegrees, rotateOrigin.X, rotateOrigin.Y );

                        if (rotate.CanFreeze) rotate.Freeze();
                        ctx.PushTransform( rotate );
                    }

                    var pen = new Pen( Brushes.Black, 1 );

                    // Paints the whole page white in layout coordinates, after any rotation has
                    // been pushed.
                    ctx.DrawRectangle( Brushes.White, null, new Rect( 0, 0, pageSize.Width, pageSize.Height ) );

                    // Slip sheets get only the blank white page.
                    if (!page.IsSlipSheet)
                    {
                        // Each cell gets an equal share of this page's progress. A 2×3 grid gives
                        // 1/6 per cell.
                        var progressEach = 1f / (template.RowCount * template.ColumnCount);

                        for (var r = 0; r < template.RowCount; r++)
                        {
                            for (var c = 0; c < template.ColumnCount; c++)
                            {
                                // Cancellation returns at once and leaves a partly drawn page. The
                                // using blocks still close the drawing context and release the
                                // case context.
                                if (status.CancellationToken.IsCancellationRequested) return;

                                // Records fill cells in row-major order. With 3 columns, row 1
                                // column 2 is index 5. Cells with no record are left blank.
                                var recordIndex = r * template.ColumnCount + c;

                                if (recordIndex >= page.Records.Count)
                                {
                                    continue;
                                }

                                var cellLeft = margins.Left + cellSize.Width * c;
                                var cellTop = margins.Top + cellSize.Height * r;
                                var cellBounds = new Extent(cellLeft, cellTop, cellSize.Width, cellSize.Height);

                                await DrawRecord( recordIndex, cellBounds, page, pageModel, ctx, pixelsPerDip, caseContext, status.ToRange( progressEach ) );
                            }
                        }
                    }
                }
            }
        }

        // Draws one record's fields and image inside bounds. It returns the extent the image uses,
        // mapped through any auto-rotation, or default(Extent) when canceled.
        public async Task<Extent> DrawRecord(Int32 recordIndex, Extent bounds, PrinterPageInfo page, IPrintPageViewModelBase pageModel, DrawingContext ctx, Double pixelsPerDip, ICaseContext caseContext, IExecutionStatus status)
        {
            var token = status.CancellationToken;
            var settings = pageModel.Settings;
            var template = settings.Template;
            // A 1-based running number across the session. A page starting at RecordIndex 12 gives
            // cell 2 the number 15.
            var pageNumber = page.RecordIndex + recordIndex + 1;
            var renderer = pageModel.Content.Renderer as IWindowsCanvasRenderer;

            Guard.IsNotNull( renderer, nameof( renderer ) );

            var aspect = Aspect.Ratio16x9;
            // The capture area is as tall as the cell and as wide as the height times the aspect
            // ratio, both scaled by pixelsPerDip. A 300-high cell at a scale of 2 renders 600
            // high.
            var renderSize = new Size( bounds.Height * aspect.Ratio * (Single) pixelsPerDip, bounds.Height * (Single) pixelsPerDip );
            var record = page.Records[recordIndex];

            Guard.IsNotNull( record, nameof( record ) );

            if (token.IsCancellationRequested)
            {
                return default(Extent);
            }

            ImageDrawing drawing = null;

            // The check looks at the record's attachment when it has one. A record that is not an
            // IMediaRecord reaches IsContentPrintable as null and counts as printable.
            if (IsContentPrintable( record?.GetAttachmentOrSelf() as IMediaRecord ))
            {
                // Shows the record in the shared view model on the dispatcher and then captures
                // the renderer's output as an ImageDrawing.
                drawing = await PrintContext.Dispatcher.InvokeAsyncChecked<ImageDrawing>( async () =>
                {
                    pageModel.AvailableSize = renderSize;
                    await pageModel.Content.ShowMedia( record, false, Transition.None );

                    if (token.IsCancellationRequested)
                    {
                        return null;
                    }

                    // The wait grows with pixelsPerDip. SubmitPrintJob passes at least 2, so the
                    // wait is at least 100 ms.
                    await Task.Delay( (Int32) (50 * pixelsPerDip) );

                    var content = renderer.Capture();

                    // Capture is retried until it returns content. Apart from that, only
                    // cancellation ends the loop.
                    while (content == null)
                    {
                        if (token.IsCancellationRequested)
                        {
                            return null;
                        }

                        content = renderer.Capture();
                    }

                    renderer.Visual.CacheContext.InvalidateCache( false );

                    return content;
                } );
            }

            if (status.CancellationToken.IsCancellationRequested)
            {
                return default(Extent);
            }

            var usedExtent = bounds;
            var usedTransform = TransformationMatrix.Identity;

            // DrawField receives usedExtent by reference. The image below is fitted into whatever
            // extent the fields leave.
            foreach (var f in template.Fields)
            {
                var text = f.GetValue( record, pageNumber, caseContext.CaseName, out var isBarcode, settings.MaxIncludedBarcodeSegments );

                DrawField( text, f.Position, f.TextStyle, isBarcode, bounds, ref usedExtent, ctx );
            }

            if (status.CancellationToken.IsCancellationRequested)
            {
                return default(Extent);
            }

            if (drawing != null)
            {
                Guard.IsNotNull( drawing, nameof( drawing ) );

                var imageSource = drawing.ImageSource;
                var imageSize = new Size( (Single) imageSource.Width, (Single) imageSource.Height );
                Transform transform = Transform.Identity;

                // A ratio near 1 means the image shape matches the extent, and the absolute log
                // measures the distance from 1 equally in both directions. For example, a 1600×900
                // image in a 200×400 extent gives |log 3.56| ≈ 1.27 unrotated and |log 1.125| ≈
                // 0.12 rotated, so the image is rotated.
                if (settings.AutoRotate)
                {
                    var imageAspectRatio = imageSize.Aspect.Ratio / usedExtent.Aspect.Ratio;
                    var rotatedAspectRatio = imageSize.Transpose().Aspect.Ratio / usedExtent.Aspect.Ratio;

                    // If the rotated image would come closer to filling the render extent then rotate 90 degrees.
                    if (Math.Abs( Math.Log( rotatedAspectRatio ) ) < Math.Abs( Math.Log( imageAspectRatio ) ))
                    {
                        var imageScale = usedExtent.Height / usedExtent.Width;
                        var rotate = new RotateTransform( -90, usedExtent.Center.X, usedExtent.Center.Y );
                        // TransformGroup applies its children in order, so the image is first
                        // turned −90° about the extent's center and then scaled by height/width
                        // about the same center.
                        var scale = new ScaleTransform( imageScale, imageScale, usedExtent.Center.X, usedExtent.Center.Y );

                        transform = new TransformGroup {
                            Children = { rotate, scale }
                        };

                        var m = transform.Value;
                        // Copies the WPF matrix, where x' = x·M11 + y·M21 + OffsetX, into
                        // TransformationMatrix row by row in the order M11, M21, OffsetX / M12,
                        // M22, OffsetY / 0, 0, 1.
                        usedTransform = new TransformationMatrix((Single) m.M11, (Single) m.M21, (Single) m.OffsetX, (Single) m.M12, (Single) m.M22, (Single) m.OffsetY, 0, 0, 1);
                    }
                }

                // Letterboxes the image. An image relatively wider than the extent is fitted to
                // the extent's width and centered vertically. For example, a 400×300 extent with a
                // 16:9 image gives height 225 and a top offset of 37.5. Otherwise the image is
                // fitted to the height and centered horizontally.
                if (usedExtent.Aspect.Ratio < imageSize.Aspect.Ratio)
                {
                    var height = usedExtent.Width / imageSize.Aspect.Ratio;
                    var top = (usedExtent.Height - height) / 2;

                    usedExtent = new Extent( usedExtent.X, usedExtent.Y + top, usedExtent.Width, height );
                }
                else
                {
                    var width = usedExtent.Height * imageSize.Aspect.Ratio;
                    var left = (usedExtent.Width - width) / 2;

                    usedExtent = new Extent( usedExtent.X + left, usedExtent.Y, width, usedExtent.Height );
                }

                // The transform is pushed even when it is the identity, so the single Pop always
                // matches the push. The rotation therefore never affects later cells.
                ctx.PushTransform( transform );
                ctx.DrawImage( drawing.ImageSource, usedExtent.ToRect() );
                ctx.Pop();
            }

            status.PercentComplete = 1.0f;

            // Maps the image's extent through the rotation and scale, so callers get the area
            // actually drawn. Without rotation this is the identity.
            return usedExtent.Transform( usedTransform );
        }

        // Sends one batch of pages to the queue as a single job.
        private async Task SubmitPrintJob(IPrintSession session, IReadOnlyList<PrinterPageInfo> pages, IPrintPageViewModel pageModel, IExecutionStatus status)
        {
            if (pages.Count == 0) return;

            var firstPage = pages.FirstOrDefault( p => !p.IsSlipSheet );
            var lastPage = pages.LastOrDefault( p => !p.IsSlipSheet );

            // A batch made up only of slip sheets produces no job.
            if (firstPage == null || lastPage == null) return;

            var windowsPrinter = (IWindowsPrinter) session.Printer;
            var printQueue = windowsPrinter.PrintQueue;
            var printSettings = session.Settings;
            // Collects the distinct level-one media ids of the batch and sorts them with
            // IdComparer. They are used only to name the job.
            var mediaList = pages
              .SelectMany( p => p.Records.Select( r => r.FindL1Media() ) )
              .WhereNotNull()
              .DistinctByEquivalence()
              .Select( m => m.Id )
              .OrderBy( m => m, IdComparer.Default )
              .ToReadOnly();
            var documentName = session.JobNameDefault;

            // A name is derived only when the session has no default job name. A single media id
            // becomes the name, and several ids form a range from the first to the last sorted id.
            // With no media the name is left unchanged.
            if (String.IsNullOrWhiteSpace( documentName ))
            {
                if (mediaList.Count == 1)
                {
                    documentName = mediaList[0];
                }
                else if (mediaList.Count > 1)
                {
                    documentName = $"{documentName} - {mediaList.First()} to {mediaList.Last()}";
                }
            }

            printQueue.CurrentJobSettings.Description = documentName;

            // Collation and copy count are set on the queue's user ticket, and this same ticket is
            // handed to CreateWriter.
            var ticket = printQueue.UserPrintTicket;

            ticket.Collation = (printSettings.IsCollated) ? Collation.Collated : Collation.Uncollated;
            ticket.CopyCount = printSettings.CopyCount;

            // The scale comes from the larger axis of the ticket's resolution, with 96 used for an
            // unknown axis, and never drops below 2. For example, 600 dpi gives 6.25, and 150 dpi
            // gives 1.5625, which is raised to 2.
            var dpiScale = Math.Max( ticket.PageResolution.X ?? 96, ticket.PageResolution.Y ?? 96 ) / 96d;
            dpiScale = Math.Max( 2, dpiScale );

            var writer = CreateWriter( printQueue, ticket );
            var collator = writer.CreateVisualsCollator();

            // Every page visual is written inside one batch, so the whole group becomes one
            // document. EndBatchWrite completes the batch, and Cancel abandons it on failure.
            collator.BeginBatchWrite();

            var pageNumber = 1;
            // One extra share is kept back for the send step. With 4 pages, each page gets 0.2.
            var progressEach = 1.0f / (pages.Count + 1);

            try
            {
                foreach (var page in pages)
                {
                    status.Message = $"Preparing page {pageNumber:N0} of {pages.Count:N0}...";
                    // The percentage is set before drawing. Page 3 of 4 starts at 0.5.
                    status.PercentComplete = (pageNumber - 1) / (Single) pages.Count;
                    status.ThrowIfCancellationRequested();

                    var visual = new DrawingVisual();

                    await DrawPage( page, pageModel, visual, dpiScale, status.ToRange( progressEach ) );

                    collator.Write( visual );

                    pageNumber++;

                    // Periodically force garbage collection to avoid memory exhaustion.
                    if (pageNumber % 10 == 9) GC.Collect();
                }
            }
            catch
            {
                // Abandons the partial batch so nothing half-written reaches the queue, then
                // rethrows so Print can handle or propagate the error.
                collator.Cancel();
                throw;
            }

            GC.Collect();
            status.Message = "Sending to printer...";
            await Task.Delay( 250 );
            
            collator.EndBatchWrite();

            status.PercentComplete = 1;
        }

        private Boolean IsContentPrintable(IMediaRecord r)
        {
            // A null argument matches none of these types and is treated as printable.
            if (r is Deposition || r is DepositionSegment || r is Designation) return false;

            return true;
        }

        #region Data Members

        // Resolved only through the PrintContext property.
        private readonly Lazy<IPrintContext> _printContext;

        #endregion
    }
}
