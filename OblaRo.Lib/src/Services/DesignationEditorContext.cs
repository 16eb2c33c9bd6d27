/*
 * A canvas context for the designation editor, registered as one shared instance behind
 * IDesignationEditorContext. It passes every dependency straight to CanvasContext without canvas
 * settings. It changes only two things: the preferred aspect, which follows the video being shown,
 * and a fixed maximum vertical resolution of 480.
 */
using OblaRo.Collections;
using OblaRo.Drawing;
using OblaRo.Media;
using OblaRo.Settings;
using OblaRo.Spatial;
using OblaRo.Threading;
using OblaRo.ViewModels;

namespace OblaRo.Services;


[ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IDesignationEditorContext))]
public class DesignationEditorContext : CanvasContext, IDesignationEditorContext
{
    public DesignationEditorContext(IWorkList workList, Func<ITuningViewModel> tuningModelFactory, Func<ITimelineViewModel> timelineModelFactory, Func<ICanvasList, ICanvasRenderer> rendererFactory, Func<IViewModel, IContextualMenuViewModel> contextualMenuModelFactory, Func<IDragDropListener> dropListenerFactory, Func<IUndoService> undoServiceFactory, IClipboardService clipboard, INavigationService navigationService, IMediaContext mediaContext, IKeyHookService keyHookService, IMainThreadDispatcher dispatcher, ICommandManager commandManager, IOblaRoContext oblaRoContext)
        : base(canvasSettings: null, workList, tuningModelFactory, timelineModelFactory, rendererFactory, contextualMenuModelFactory, dropListenerFactory, undoServiceFactory, clipboard, navigationService, mediaContext, keyHookService, dispatcher, commandManager, oblaRoContext)
    {
    }


    /// <summary>
    /// Takes the aspect from the media of the first audiovisual drawing inside the first item. It
    /// falls back to 4:3 when there are no items, no audiovisual drawing or no media.
    /// </summary>
    protected override Aspect GetPreferredAspect(IReadOnlyArray<ICanvasViewModel> items) => items.FirstOrDefault()?.Content.DescendantMediaDrawings.OfType<AudiovisualDrawing>().FirstOrDefault()?.Media?.Size.Aspect ?? Aspect.Ratio4x3;


    protected override float MaxVerticalResolution => 480;
}
