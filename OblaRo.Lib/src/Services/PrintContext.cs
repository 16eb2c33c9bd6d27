/*
 * Lays out a print session's records as printer pages. GetPageInfo splits the records into jobs of
 * at most the configured number of documents, where a record's document is its FindL1Media result.
 * AddJobInfo then cuts each job into pages of template columns times rows records, optionally
 * inserting slip-sheet pages where the document changes. Each page keeps its job index and the
 * session-wide index of its first record. The class also gives its canvas base print-specific
 * sizing and aspect rules.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Autofac;
using OblaRo.Collections;
using OblaRo.Commands;
using OblaRo.Drawing;
using OblaRo.Extensions;
using OblaRo.Graphics;
using OblaRo.Media;
using OblaRo.Settings;
using OblaRo.Spatial;
using OblaRo.Threading;
using OblaRo.ViewModels;
using OblaRo.ViewModels.Printing;

namespace OblaRo.Services;

[ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IPrintContext), typeof(IPrintViewModelContext))]
public class PrintContext : CanvasViewModelContext, IPrintViewModelContext
{
    public PrintContext(Func<IPrintPreviewViewModel> printPreviewModelFactory, IPrintService printService,
                        IWorkList workList, Func<ITimelineViewModel> timelineModelFactory, Func<ICanvasList, IPrintCanvasRenderer> canvasRendererFactory,
                        Func<IDragDropListener> dropListenerFactory, Func<IUndoService> undoServiceFactory, IViewBoundCollectionFactory collectionFactory, Func<IDispatcher, IRenderer> rendererFactory, 
                        IClipboardService clipboard, INavigationService navigationService, IMediaContext mediaContext, IPrintDispatcher dispatcher, ICommandManager commandManager, IOblaRoContext oblaRoContext) 
        : base(oblaRoContext.AppSettings.PresentationSettings, 
               workList, null, timelineModelFactory, canvasRendererFactory, null, dropListenerFactory, undoServiceFactory, 
               collectionFactory, rendererFactory, clipboard, navigationService, mediaContext, dispatcher, commandManager, oblaRoContext)
    {
        PrintPreviewModelFactory = printPreviewModelFactory;
        PrintService = printService;
        GetPageInfoOp = new WorkOperation("Get print page info", workList);
    }
    
    public IReadOnlyArray<PrinterPageInfo> GetPageInfo(IPrintSession session, IExecutionStatus status)
    {
        var allRecords = session.Records.ReadOnly;
        if (allRecords.Count == 0)
            return ReadOnlyArray<PrinterPageInfo>.Empty;
        
        // A limit below one means no limit. When the limit covers the record count, the whole
        // session is one job, since there cannot be more document changes than records.
        var documentLimit = session.Settings.MaxDocumentsPerJob;
        if (documentLimit < 1)
            documentLimit = int.MaxValue;
        
        if (documentLimit >= allRecords.Count)
            return AddJobInfo(allRecords, 0, 0, session, status);
        
        var results = new List<PrinterPageInfo>();
        
        var documentRecords = new List<IMediaRecord>();
        var documentCount = 0;
        var lastDocument = allRecords[0].FindL1Media();
        
        var currentJob = 0;
        var recordCount = 0;
        // Example with a limit of 2 and documents A,A,B,C,C: reaching C makes the count 2, so
        // [A,A,B] becomes job 0 starting at record 0 and [C,C] becomes job 1 starting at record 3.
        for (var i = 0; i < allRecords.Count; i++)
        {
            var currentRecord = allRecords[i];
            var document = currentRecord.FindL1Media();
            // The count goes up for each record whose document differs from lastDocument.
            // lastDocument then moves to that document.
            if (!document.IsEquivalent(lastDocument))
            {
                documentCount++;
                lastDocument = document;
            }

            // The flush happens before the current record is added, so that record opens the next
            // job. Its start index is recordCount minus the flushed count, and the count restarts
            // at zero for the new job's first document.
            if (documentCount >= documentLimit)
            {
                results.AddRange(AddJobInfo(documentRecords.AsReadOnlyArray(), currentJob, recordCount - documentRecords.Count, session, status));
                documentRecords.Clear();
                currentJob++;
                lastDocument = document;
                documentCount = 0;
            }
            
            documentRecords.Add(currentRecord);
            recordCount++;
        }
        
        // Flushes the last, possibly partial, job.
        if (documentRecords.Count > 0)
            results.AddRange(AddJobInfo(documentRecords.AsReadOnlyArray(), currentJob, recordCount - documentRecords.Count, session, status));

        return results.AsReadOnlyArray();
    }
    
    IReadOnlyArray<PrinterPageInfo> AddJobInfo(IReadOnlyArray<IMediaRecord> records, int jobIndex, int firstRecordIndex, IPrintSession session, IExecutionStatus status)
    {
        if (records.Count == 0)
            return ReadOnlyArray<PrinterPageInfo>.Empty;
        
        var printedPageInfo = new List<PrinterPageInfo>();
        var printSettings = session.Settings;
        var pagesPerSheet = printSettings.Template.ColumnCount * printSettings.Template.RowCount;
        var lastDocument = records[0].FindL1Media();
        var messageRecords = new List<IMediaRecord>();
        var messageRecordIndex = firstRecordIndex;

        for (var i = 0; i < records.Count; i++)
        {
            // Checked once per record, so a cancelled status aborts the whole page computation
            // with an exception.
            status.ThrowIfCancellationRequested();
            var currentRecord = records[i];
            var document = currentRecord.FindL1Media();
            var slipSheet = printSettings.IncludeSlipSheets && !document.IsEquivalent(lastDocument);
            
            // A page closes when it is full, or when the document changes with slip sheets
            // enabled. The empty slip-sheet page is skipped when the changing record is the job's
            // last. Example with two records per sheet and documents A,A,A,B,B: pages [A,A]@0,
            // [A]@2, a slip sheet, then [B,B]@3.
            if (messageRecords.Count == pagesPerSheet || slipSheet)
            {
                var page = new PrinterPageInfo(messageRecords.ToReadOnly(), jobIndex, messageRecordIndex, this);
                printedPageInfo.Add(page);
                if (slipSheet && i < records.Count - 1)
                    printedPageInfo.Add(new PrinterPageInfo(jobIndex, messageRecordIndex, this));
                messageRecordIndex += messageRecords.Count;
                messageRecords.Clear();
                lastDocument = document;
            }
            
            messageRecords.Add(currentRecord);
        }

        if (messageRecords.Count > 0)
        {
            var page = new PrinterPageInfo(messageRecords.ToReadOnly(), jobIndex, messageRecordIndex, this);
            printedPageInfo.Add(page);
        }
        
        return printedPageInfo.AsReadOnlyArray();
    }
    
    protected override SizeI GetNearestResolution(Size pixelSize)
    {
        // The requested pixel size is used as is, only converted to integers.
        return pixelSize.ToSizeI();
    }
    
    protected override Aspect GetPreferredAspect(IReadOnlyArray<ICanvasViewModel> items)
    {
        // The aspect follows the last item's available size, falling back to the base rule when
        // there are no items.
        var last = items.LastOrDefault();
        if (last == null)
            return base.GetPreferredAspect(items);
        return last.AvailableSize.Aspect;
    }
    
    protected override float MaxVerticalResolution => 6600;
    protected Func<IPrintPreviewViewModel> PrintPreviewModelFactory { get; }
    
    public IPrintPreviewViewModel CreatePreviewModel() => PrintPreviewModelFactory();
    
    public IPrintService PrintService { get; }
    public WorkOperation GetPageInfoOp { get; }
}
