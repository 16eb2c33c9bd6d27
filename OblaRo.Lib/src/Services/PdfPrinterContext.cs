#region

using OblaRo.Collections;
using OblaRo.Drawing;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Spatial;
using OblaRo.Threading;
using OblaRo.ViewModels;

#endregion

namespace OblaRo.Services;

/// <summary>
/// Represents a non-visual context used for typical image file operations.
/// </summary>
[ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IPdfPrinterContext))]
public class PdfPrinterContext : CanvasContext, IPdfPrinterContext
{
    /// <summary>
    /// Instantiates a new context.
    /// </summary>
    /// <param name="workList">A collection of work dispatched from this context.</param>
    /// <param name="timelineModelFactory">A factory used to create timeline view models.</param>
    /// <param name="rendererFactory">A factory used to create canvas renderers.</param>
    /// <param name="dropListenerFactory">A factory used to create drop listeners.</param>
    /// <param name="undoServiceFactory">A factory used to create undo services.</param>
    /// <param name="clipboard">The desktop clipboard service.</param>
    /// <param name="navigationService">The navigation service.</param>
    /// <param name="mediaContext">The media context.</param>
    /// <param name="keyHookService">The keyboard hook service.</param>
    /// <param name="dispatcher">The dispatcher context.</param>
    /// <param name="commandManager">The command manager.</param>
    /// <param name="oblaRoContext">The context.</param>
    public PdfPrinterContext(
        IWorkList workList,
        Func<ITimelineViewModel> timelineModelFactory,
        Func<ICanvasList, ICanvasRenderer> rendererFactory,
        Func<IDragDropListener> dropListenerFactory,
        Func<IUndoService> undoServiceFactory,
        IClipboardService clipboard,
        INavigationService navigationService,
        IMediaContext mediaContext,
        IKeyHookService keyHookService,
        IImageWriterDispatcher dispatcher,
        ICommandManager commandManager,
        IOblaRoContext oblaRoContext)
        : base(
               oblaRoContext.AppSettings.PresentationSettings,
               workList,
               timelineModelFactory: timelineModelFactory,
               rendererFactory: rendererFactory,
               dropListenerFactory: dropListenerFactory,
               undoServiceFactory: undoServiceFactory,
               clipboard: clipboard,
               navigationService: navigationService,
               mediaContext: mediaContext,
               keyHookService: keyHookService,
               dispatcher: dispatcher,
               commandManager: commandManager,
               oblaRoContext: oblaRoContext)
    {
    }

    /// <inheritdoc />
    protected override SizeI GetNearestResolution(Size pixelSize)
    {
        // The printer keeps the exact pixel size it is given, truncated to whole pixels, instead
        // of snapping to a resolution step, so printed pages are rasterized at the size requested.
        return pixelSize.ToSizeI();
    }

    /// <inheritdoc />
    protected override Aspect GetPreferredAspect(IReadOnlyArray<ICanvasViewModel> items)
    {
        // The last item decides the page aspect, so when several canvases are passed, the most
        // recent one wins.
        var currentItem = items.LastOrDefault();

        // With no items, the base class picks the aspect; otherwise the item's available size sets
        // it.
        return currentItem is null ?
            base.GetPreferredAspect(items) :
            currentItem.AvailableSize.Aspect;
    }

    /// <inheritdoc />
    protected override float MaxVerticalResolution =>
        6600f;
}
