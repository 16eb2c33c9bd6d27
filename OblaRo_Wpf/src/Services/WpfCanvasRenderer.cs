/*
 * Captures through a CanvasContainerVisual tree that subclasses assign, instead of through a pixel
 * buffer of its own. Capture runs on the visual's dispatcher and gathers CanvasDrawingVisual
 * children by item type. It can hide their backgrounds and foregrounds, and it yields either one
 * drawing of the whole visual or one per media pane container and overlay container. Visibility is
 * restored in a finally block. On a resolution change, the visual's transform is reset and its
 * render invalidated before the base class refreshes the brush.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Windows.Threading;
using OblaRo.Collections;
using OblaRo.Controls;
using OblaRo.Drawing;
using OblaRo.Extensions;
using OblaRo.Spatial;
using OblaRo.Threading;
using OblaRo.Windows.Controls;
using ImageDrawing = System.Windows.Media.ImageDrawing;
using OblaRo.Windows.Extensions;

namespace OblaRo.Services {
	public abstract class WpfCanvasRenderer : BufferedCanvasRenderer,
			IWpfCanvasRenderer {

		private CanvasContainerVisual _visual;

		public WpfCanvasRenderer(ICanvasList owner) : base(owner) { }

		#region BufferedCanvasRenderer

		/// <summary>
		/// Does nothing when there is no visual or the visual has no cache context.
		/// </summary>
		public override void InvalidateCache()
				=> Visual?.CacheContext?.InvalidateCache(false);

		public override async Task<IReadOnlyArray<ImageDrawing>> Capture(bool clearBackground,
				bool clipToMediaBounds, bool splitLayers) {
			// Without a visual, the result is an empty array.
			var visual = Visual;
			if (visual == null) return ReadOnlyArray<ImageDrawing>.Empty;
			return await visual.Dispatcher.InvokeAsyncChecked(() => {
				var canvasDrawingVisuals =
						visual.FindVisualChildren<CanvasDrawingVisual>(p =>
								p.Item is Canvas)
										.ToReadOnly();
				var mediaContainerVisuals =
						visual.FindVisualChildren<CanvasDrawingVisual>(p =>
								p.Item is MediaContainer)
										.ToReadOnly();
				var mediaPaneContainerVisuals =
						visual.FindVisualChildren<CanvasDrawingVisual>(p =>
								p.Item is MediaPaneContainer)
										.ToReadOnly();
				var overlayContainerVisuals =
						visual.FindVisualChildren<CanvasDrawingVisual>(p =>
								p.Item is OverlayContainer)
										.ToReadOnly();
				var mediaPaneVisuals =
						visual.FindVisualChildren<CanvasDrawingVisual>(p =>
								p.Item is MediaPane)
										.ToReadOnly();
				// Media panes, pane containers, media containers and canvases are the visuals
				// whose layers get hidden; overlay containers are excluded from this.
				var drawingVisuals = new CompositeReadOnlyArray<CanvasDrawingVisual>(
					new IReadOnlyArray<CanvasDrawingVisual>[] {
						mediaPaneVisuals, mediaPaneContainerVisuals,
						mediaContainerVisuals,
						canvasDrawingVisuals }, true);
				var frames = new List<ImageDrawing>();
				try {
					// Each visual is hidden and re-rendered before capturing so that its
					// background and foreground stay out of the image.
					if (clearBackground) {
						foreach (var dv in drawingVisuals) {
							dv.Background.IsVisible = false;
							dv.Foreground.IsVisible = false;
							dv.Background.Render();
							dv.Foreground.Render();
						}
					}

					var canvas = visual.CanvasList?.ActiveCanvas;
					// Split mode emits one frame per media pane container and then per overlay
					// container holding a DrawingContainer, clipped to its own untransformed
					// foreground bounds. It does not need an active canvas.
					if (splitLayers) {
						var imageItems = new List<CanvasDrawingVisual>();
						imageItems.AddRange(mediaPaneContainerVisuals);
						imageItems.AddRange(overlayContainerVisuals);
						foreach (var imageItem in imageItems) {
							if (imageItem.Item is DrawingContainer drawingEntry) {
								Extent? clipBounds = null;
								if (clipToMediaBounds)
									clipBounds = drawingEntry.GetForegroundBounds();
								// The cache is invalidated first so the capture reflects current
								// content.
								imageItem?.CacheContext?.InvalidateCache(false);
								var drawing = imageItem?.Capture(clipBounds, 1f);
								if (drawing != null) {
									if (drawing.CanFreeze) drawing.Freeze();
									frames.Add(drawing);
								}
							}
						}
					}
					else {
						// Combined mode needs an active canvas and clips the same way as the Skia
						// renderer.
						if (canvas == null)
							return ReadOnlyArray<ImageDrawing>.Empty;

						Extent? clipBounds = null;
						if (clipToMediaBounds)
							clipBounds = canvas.GetForegroundBounds()
									.Transform(canvas.Transforms.ToParent);
						else
							clipBounds = new Extent(Point.Origin,
								canvas.CanvasContext.Resolution.ToSize());

						visual?.CacheContext?.InvalidateCache(false);
						var drawing = visual?.Capture(clipBounds, 1f);
						if (drawing != null) {
							// Frozen when possible so the drawing can be used off the dispatcher
							// thread.
							if (drawing.CanFreeze) drawing.Freeze();
							frames.Add(drawing);
						}
					}
				}
				finally {
					// Restores visibility and re-renders even after an exception or the early
					// empty return.
					if (clearBackground) {
						foreach (var dv in drawingVisuals) {
							dv.Background.IsVisible = true;
							dv.Foreground.IsVisible = true;
							dv.Background.Render();
							dv.Foreground.Render();
						}
					}
				}
				return ReadOnlyArray.AsReadOnlyArray(frames);
			}, DispatcherPriority.Normal);
		}

		/// <summary>
		/// Skips the update when there is no visual or the resolution is empty; otherwise it clears
		/// the transform and invalidates rendering before the base brush refresh.
		/// </summary>
		protected override void OnResolutionChanged() {
			var element = Visual;
			if ((element == null) ||
					CanvasContext.Resolution.IsEmpty) return;

			element.Transform = null;
			element.InvalidateRender(true, true);
			base.OnResolutionChanged();
		}

		#endregion
		#region IWpfCanvasRenderer Implementation

		public VisualElement VisualElement { get; protected set; }
		public CanvasContainerVisual Visual { get => _visual; protected set => _visual = value; }

		/// <summary>
		/// Static list shared by every instance of every subclass.
		/// </summary>
		public static List<VisualElement> Elements { get; } = new();

		#endregion
	}
}
