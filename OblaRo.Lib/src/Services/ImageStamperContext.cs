/*
 * Gives a canvas view-model context for editing image-stamper annotation layers. It holds no state
 * or logic of its own. Its constructor forwards the injected services to CanvasViewModelContext.
 */
using OblaRo.Collections;
using OblaRo.Commands;
using OblaRo.Drawing;
using OblaRo.Drawing.Annotations;
using OblaRo.Graphics;
using OblaRo.Media;
using OblaRo.Models;
using OblaRo.Printing;
using OblaRo.Spatial;
using OblaRo.Threading;
using OblaRo.ViewModels;
using System;

namespace OblaRo.Services
{
	/// <summary>
	/// Represents a set of interdependent view models which provide
	/// operations and state for editing a set of Image Stamper annotation layer.
	/// </summary>
	[ServiceRegistration(ServiceInstanceScope.InstancePerDependency, new[] { typeof(IImageStamperContext) })]
	public class ImageStamperContext : CanvasViewModelContext, IImageStamperContext
	{
		// Passes null for the base constructor's first, third and sixth arguments. Every other
		// argument is handed through unchanged, in the order the base expects.
		public ImageStamperContext(IWorkList workList,
										Func<ITimelineViewModel> timelineModelFactory,
										Func<ICanvasList, ICanvasRenderer> canvasRendererFactory,
										Func<IDragDropListener> dropListenerFactory,
										Func<IUndoService> undoServiceFactory,
										IViewBoundCollectionFactory collectionFactory,
										Func<IDispatcher, IInteractiveRenderer> rendererFactory,
										IClipboardService clipboard,
										INavigationService navigationService,
										IMediaContext mediaContext,
										IPrintDispatcher dispatcher,
										ICommandManager commandManager,
										IOblaRoContext oblaRoContext)
			: base(null, workList, null, timelineModelFactory, canvasRendererFactory, null, dropListenerFactory, undoServiceFactory, collectionFactory, rendererFactory, clipboard, navigationService, mediaContext, dispatcher, commandManager, oblaRoContext)
		{
		}
	}
}
