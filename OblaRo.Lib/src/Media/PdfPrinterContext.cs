/*
 * Canvas view-model context specialised for printing to PDF and registered as a single instance.
 * It hands the presentation settings and services to the base context without tuning or
 * contextual-menu factories. It overrides the maximum vertical resolution with a fixed value and
 * keeps pixel sizes as they are instead of snapping them. Its preferred aspect comes from the last
 * canvas in the list.
 */
using OblaRo.Collections;
using OblaRo.Commands;
using OblaRo.Drawing;
using OblaRo.Graphics;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Spatial;
using OblaRo.Threading;
using OblaRo.ViewModels;
using System;

namespace OblaRo.Media
{
    [ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IPdfPrinterContext))]
    public class PdfPrinterContext : CanvasViewModelContext, IPdfPrinterContext
    {
        /// <summary>
        /// AppSettings.Presentation must implement ICanvasSettings, or the cast throws
        /// InvalidCastException during construction. The two null factories are typed so the call
        /// binds to the intended base constructor.
        /// </summary>
        public PdfPrinterContext(
            IWorkList workList,
            Func<ITimelineViewModel> timelineModelFactory,
            Func<ICanvasList, ICanvasRenderer> canvasRendererFactory,
            Func<IDragDropListener> dropListenerFactory,
            Func<IUndoService> undoServiceFactory,
            IViewBoundCollectionFactory collectionFactory,
            Func<IDispatcher, IRenderer> rendererFactory,
            IClipboardService clipboard,
            INavigationService navigationService,
            IMediaContext mediaContext,
            IImageWriterDispatcher dispatcher,
            ICommandManager commandManager,
            IOblaRoContext oblaRoContext)
            : base((ICanvasSettings)oblaRoContext.AppSettings.Presentation,
                  workList,
                  (Func<ITuningViewModel>?)null,
                  timelineModelFactory,
                  canvasRendererFactory,
                  (Func<IViewModel, IContextualMenuViewModel>?)null,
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
        {
        }

        protected override float MaxVerticalResolution => 6600;

        /// <summary>
        /// The pixel size is converted directly rather than matched to a standard resolution.
        /// </summary>
        protected override SizeI GetNearestResolution(Size pixelSize)
            => pixelSize.ToSizeI();

        protected override Aspect GetPreferredAspect(IReadOnlyArray<ICanvasViewModel> items)
        {
            // An empty list falls back to the base preference. Otherwise only the last item's
            // available size decides, and earlier items are ignored.
            var source = items.LastOrDefault();
            if (source == null)
                return base.GetPreferredAspect(items);
            return source.AvailableSize.Aspect;
        }
    }
}
