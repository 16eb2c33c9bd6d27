/*
 * Adapts the shared canvas view model context for writing images instead of showing them. The
 * constructor forwards its dependencies to the base context, with the presentation settings and
 * the image-writer dispatcher, and passes null for the tuning and contextual-menu model factories.
 * The overrides change how the base picks output size, vertical limit and aspect for rendered
 * canvases.
 */
using Autofac;
using OblaRo.ViewModels;
using OblaRo.Collections;
using OblaRo.Commands;
using OblaRo.Drawing;
using OblaRo.Graphics;
using OblaRo.Media;
using OblaRo.Spatial;
using OblaRo.Threading;

namespace OblaRo.Services;

/// <summary>
/// One instance is registered for IImageWriterContext, so every resolver of that interface gets the
/// same context.
/// </summary>
[ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IImageWriterContext))]
public class ImageWriterContext : CanvasViewModelContext, IImageWriterContext
{
    public ImageWriterContext(IWorkList workList, Func<ITimelineViewModel> timelineModelFactory,
        Func<ICanvasList, ICanvasRenderer> canvasRendererFactory, Func<IDragDropListener> dropListenerFactory,
        Func<IUndoService> undoServiceFactory, IViewBoundCollectionFactory collectionFactory,
        Func<IDispatcher, IRenderer> rendererFactory, IClipboardService clipboard, INavigationService navigationService,
        IMediaContext mediaContext, IImageWriterDispatcher dispatcher, ICommandManager commandManager, IOblaRoContext oblaRoContext)
        : base(oblaRoContext.AppSettings.Presentation, workList, dispatcher: dispatcher, tuningModelFactory: null, timelineModelFactory: timelineModelFactory,
            contextualMenuModelFactory: null,
            canvasRendererFactory: canvasRendererFactory, rendererFactory: rendererFactory, dropListenerFactory: dropListenerFactory,
            undoServiceFactory: undoServiceFactory, collectionFactory: collectionFactory, clipboard: clipboard, navigationService: navigationService,
            mediaContext: mediaContext, commandManager: commandManager, oblaRoContext: oblaRoContext)
    {
    }

    /// <summary>
    /// Renders at the exact requested pixel size instead of snapping to a standard resolution.
    /// </summary>
    protected override SizeI GetNearestResolution(Size pixelSize) => pixelSize.ToSizeI();

    /// <summary>
    /// Caps vertical resolution at 6600 pixels for written images.
    /// </summary>
    protected override float MaxVerticalResolution => 6600;

    /// <summary>
    /// The last canvas decides the aspect; an empty list uses the base preference.
    /// </summary>
    protected override Aspect GetPreferredAspect(IReadOnlyArray<ICanvasViewModel> items)
    {
        // LastOrDefault yields null for an empty list, which the next check catches.
        var lastItem = items.LastOrDefault();
        if (lastItem is null)
            return base.GetPreferredAspect(items);

        // With three canvases, only the third canvas's available-size aspect is returned, and the
        // first two are ignored.
        return lastItem.AvailableSize.Aspect;
    }
}
