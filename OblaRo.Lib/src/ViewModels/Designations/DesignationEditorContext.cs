/*
 * Sets up the shared canvas context for the designation editor, handing every injected factory and
 * service straight to CanvasViewModelContext with null as the first argument. Only two things
 * differ from the base. The preferred aspect comes from the first audiovisual media in the first
 * view model's content, and the maximum vertical resolution is fixed at 480.
 */
using OblaRo.Commands;
using OblaRo.Collections;
using OblaRo.Graphics;
using OblaRo.Drawing;
using OblaRo.Media;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Spatial;
using OblaRo.Threading;
using System.Linq;
using System;

namespace OblaRo.ViewModels.Designations
{
    /// <summary>
    /// Registered as one shared instance behind IDesignationEditorContext.
    /// </summary>
    [ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IDesignationEditorContext))]
    public class DesignationEditorContext : CanvasViewModelContext, IDesignationEditorContext
    {
        #region Constructor

        public DesignationEditorContext
            (IWorkList       workList,
             Func<ITuningViewModel>                     tuningModelFactory,
             Func<ITimelineViewModel>                   timelineModelFactory,
             Func<ICanvasList, ICanvasRenderer>         canvasRendererFactory,
             Func<IViewModel, IContextualMenuViewModel> contextualMenuModelFactory,
             Func<IDragDropListener>                    dropListenerFactory,
             Func<IUndoService>                         undoServiceFactory,
             IViewBoundCollectionFactory                collectionFactory,
             Func<IDispatcher, IInteractiveRenderer>    rendererFactory,
             IClipboardService                          clipboard,
             INavigationService                         navigationService,
             IMediaContext                              mediaContext,
             IMainThreadDispatcher                      dispatcher,
             ICommandManager                            commandManager,
             IOblaRoContext                              oblaRoContext)
            : base
            (null,
             workList,
             tuningModelFactory,
             timelineModelFactory,
             canvasRendererFactory,
             contextualMenuModelFactory,
             dropListenerFactory,
             undoServiceFactory,
             collectionFactory,
             rendererFactory,
             clipboard,
             navigationService,
             mediaContext,
             dispatcher,
             commandManager,
             oblaRoContext)
        { }

        #endregion

        #region Protected Methods

        /// <summary>
        /// Looks only at the first item and the first AudiovisualDrawing beneath its content. An
        /// empty list, or content without such a drawing, falls back to 4:3.
        /// </summary>
        protected override Aspect GetPreferredAspect(IReadOnlyArray<ICanvasViewModel> items)
        {
            return items.FirstOrDefault()?.Content.DescendantMediaDrawings.OfType<AudiovisualDrawing>()
                        .FirstOrDefault()?.Media.Size.Aspect ?? Aspect.Ratio4x3;
        }

        /// <summary>
        /// Fixed at 480 for the designation editor, overriding the base class member.
        /// </summary>
        protected override float MaxVerticalResolution => 480;

        #endregion
    }
}
