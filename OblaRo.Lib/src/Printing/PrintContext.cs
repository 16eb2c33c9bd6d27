/*
 * Print-specific canvas context, registered as one shared instance for both print interfaces. It
 * builds on the canvas context with the presentation settings and no tuning or contextual-menu
 * factories. GetPageInfo splits a session's jobs into numbered pages sized by the template's grid,
 * optionally adding slip sheets between jobs, and checks for cancellation as it goes. It also
 * hands out preview models from a factory and holds the print service.
 */
using OblaRo.Collections;
using OblaRo.Drawing;
using OblaRo.Extensions;
using OblaRo.Media;
using OblaRo.Services;
using OblaRo.ViewModels;
using OblaRo.Threading;
using System;
using OblaRo.ViewModels.Printing;
using OblaRo.Spatial;
using OblaRo.Graphics;
using OblaRo.Commands;
using OblaRo.Models;

namespace OblaRo.Printing;

[ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IPrintContext), typeof(IPrintViewModelContext))]
public class PrintContext : CanvasViewModelContext, IPrintViewModelContext, IPrintContext
{
    #region Constructors

    /// <summary>
    /// Most dependencies pass straight to the base. The tuning and contextual-menu factories are
    /// given as null, and the presentation settings come from the shared context's app settings.
    /// </summary>
    public PrintContext(Func<IPrintPreviewViewModel> printPreviewModelFactory,
        IPrintService printService, IWorkList workList,
        Func<ITimelineViewModel> timelineModelFactory,
        Func<ICanvasList, IPrintCanvasRenderer> canvasRendererFactory, Func<IDragDropListener> dropListenerFactory,
        Func<IUndoService> undoServiceFactory, IViewBoundCollectionFactory collectionFactory,
        Func<IDispatcher, IRenderer>? rendererFactory, IClipboardService clipboard,
        INavigationService navigationService, IMediaContext mediaContext, IPrintDispatcher dispatcher,
        ICommandManager commandManager, IOblaRoContext oblaRoContext)
        : base(oblaRoContext.AppSettings.Presentation, workList, tuningModelFactory: null, timelineModelFactory: timelineModelFactory,
            contextualMenuModelFactory: null,
            canvasRendererFactory: canvasRendererFactory, dropListenerFactory: dropListenerFactory,
            undoServiceFactory: undoServiceFactory, collectionFactory: collectionFactory,
            rendererFactory: rendererFactory, clipboard: clipboard, navigationService: navigationService,
            mediaContext: mediaContext, dispatcher: dispatcher, commandManager: commandManager,
            oblaRoContext: oblaRoContext)
    {
        PrintPreviewModelFactory = printPreviewModelFactory;
        PrintService = printService;
        // Work operation tied to the shared work list, exposed so callers can run page-info
        // computation under it.
        GetPageInfoOp = new WorkOperation("Get print page info", workList);
    }

    #endregion Constructors

    #region Methods

    /// <summary>
    /// Page numbers and the running record index start at 1 and 0 and pass by ref through every
    /// job, so both continue across jobs instead of restarting. A session with no jobs returns an
    /// empty array.
    /// </summary>
    public IReadOnlyArray<PrintJobPage> GetPageInfo(IPrintSession session, IExecutionStatus status)
    {
        var jobs = session.Jobs.ReadOnly;
        if (jobs.Count == 0)
        {
            return ReadOnlyArray<PrintJobPage>.Empty;
        }

        var settings = session.Settings;

        var result = new List<PrintJobPage>();
        int pageNumber = 1;
        int firstRecordIndex = 0;

        foreach (var j in jobs)
        {
            result.AddRange(AddJobInfo(j, ref pageNumber, ref firstRecordIndex, session, status));
        }

        return result.AsReadOnlyArray();
    }

    /// <summary>
    /// Appends this job's pages and advances the shared counters. A job with no records returns
    /// before the slip-sheet check, so it adds neither a slip sheet nor pages.
    /// </summary>
    private IReadOnlyArray<PrintJobPage> AddJobInfo(IPrintJob job, ref int pageNumber, ref int firstRecordIndex,
        IPrintSession session, IExecutionStatus status)
    {
        var records = job.Records;
        if (records.Count == 0)
        {
            return ReadOnlyArray<PrintJobPage>.Empty;
        }

        var result = new List<PrintJobPage>();

        var settings = session.Settings;
        // Records per page is the template grid size; for example, 3 columns by 2 rows gives 6.
        int recordsPerPage = settings.Template.ColumnCount * settings.Template.RowCount;

        // firstRecordIndex is zero only before any records have been paged, so slip sheets go
        // before every non-empty job except the first to hold records. A slip sheet gets page
        // number -1 and does not use up a page number.
        if (firstRecordIndex > 0 && settings.IncludeSlipSheets)
        {
            result.Add(new PrintJobPage(job));
        }

        var pageRecords = new List<IMediaRecord>();

        for (int i = 0; i < records.Count; i++)
        {
            // Checked once per record, so a long job can be cancelled part way through.
            status.ThrowIfCancellationRequested();

            // A full page is flushed only when another record is about to be added. The last page,
            // full or partial, is flushed after the loop. For example, 14 records at 6 per page
            // give pages of 6, 6 and 2 with first indexes 0, 6 and 12, and the next job starts at
            // 14.
            if (pageRecords.Count == recordsPerPage)
            {
                // ToList copies the buffer so the Clear below does not empty the page just added.
                var page = new PrintJobPage(pageRecords.ToList(), pageNumber: pageNumber++, firstRecordIndex, job); // Add a full page
                result.Add(page);

                firstRecordIndex += pageRecords.Count;

                pageRecords.Clear(); // Start a new page
            }

            pageRecords.Add(records[i]);
        }

        if (pageRecords.Count > 0)
        {
            var page = new PrintJobPage(pageRecords.ToList(), pageNumber++, firstRecordIndex, job);
            result.Add(page);

            firstRecordIndex += pageRecords.Count;
        }

        return result.AsReadOnlyArray();
    }

    /// <summary>
    /// Uses the pixel size as given, converted to integers, with no snapping to a set of standard
    /// resolutions.
    /// </summary>
    protected override SizeI GetNearestResolution(Size pixelSize)
        => pixelSize.ToSizeI();

    /// <summary>
    /// Uses the aspect of the last item's available size, falling back to the base rule when there
    /// are no items.
    /// </summary>
    protected override Aspect GetPreferredAspect(IReadOnlyArray<ICanvasViewModel> items)
        => items.LastOrDefault()?.AvailableSize.Aspect ?? base.GetPreferredAspect(items);

    protected override float MaxVerticalResolution => 6600;

    #endregion Methods

    #region Properties

    protected Func<IPrintPreviewViewModel> PrintPreviewModelFactory { get; }

    /// <summary>
    /// Each call invokes the factory, so callers get a new preview model every time.
    /// </summary>
    public IPrintPreviewViewModel CreatePreviewModel()
        => PrintPreviewModelFactory();

    public IPrintService PrintService { get; }

    public WorkOperation GetPageInfoOp { get; }
    #endregion Properties
}
