/*
 * Renders the active canvas with SkiaSharp into WPF WriteableBitmaps and is registered as a
 * transient service under two interfaces. A persistent buffer sized to the canvas context's
 * resolution is exposed through an ImageBrush and is recreated on each first reference. Capture
 * builds a separate bitmap sized to the chosen source bounds, fills it through Render and freezes
 * it. Render locks the bitmap's back buffer, wraps it in an SKSurface, applies a scale and
 * translate matrix, and draws the canvas on white while temporarily swapping fills. All of this
 * work runs through the canvas context's dispatcher.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Media;
using System.Threading.Tasks;
using OblaRo.Collections;
using OblaRo.Controls;
using OblaRo.Drawing;
using OblaRo.Extensions;
using OblaRo.Spatial;
using OblaRo.Threading;
using SkiaSharp;
using Colors = OblaRo.Graphics.Colors;
using Point = OblaRo.Spatial.Point;
using Size = OblaRo.Spatial.Size;
using Windows = System.Windows;
using WpfPoint = System.Windows.Point;
using WpfRect = System.Windows.Rect;
using ImageDrawing = System.Windows.Media.ImageDrawing;

namespace OblaRo.Services {
	[ServiceRegistration(ServiceInstanceScope.Transient,
		new[] { typeof(ISkiaCanvasRenderer),
		typeof(IImageStamperCanvasRenderer) })]
	public class SkiaCanvasRenderer : BufferedCanvasRenderer,
			ISkiaCanvasRenderer{

		// Re-entrancy guard flag shared by CreateBuffer and DestroyBuffer; while either flag is
		// set, both methods return immediately.
		private bool _isCreatingBuffer;
		private bool _isDestroyingBuffer;
		// Null before CreateBuffer and after DestroyBuffer, and RefreshBrush does nothing while it
		// is null.
		private WriteableBitmap _buffer;

		public SkiaCanvasRenderer(ICanvasList owner) : base(owner) { }

		// Returns an empty array when the resolution has a zero dimension, when there is no active
		// canvas, or when the clipped foreground is empty. splitLayers throws
		// NotSupportedException.
		public override async Task<IReadOnlyArray<ImageDrawing>> Capture(bool clearBackground, bool clipToMediaBounds,
				bool splitLayers) {
			return await CanvasContext.Dispatcher.InvokeAsyncChecked(async () => {
				var resolution = CanvasContext.Resolution;
				if ((resolution.Width == 0) || (resolution.Height == 0))
					return ReadOnlyArray<ImageDrawing>.Empty;
				var canvas = Owner.ActiveCanvas;
				if (canvas == null) return ReadOnlyArray<ImageDrawing>.Empty;
				var frames = new List<ImageDrawing>();
				if (splitLayers) {
					throw new NotSupportedException();
				}
				else {
					Extent? sourceBounds = null;
					// With clipping, the foreground bounds are transformed into parent space;
					// without it, the whole resolution from the origin is used.
					if (clipToMediaBounds) {
						var bounds = canvas.GetForegroundBounds();
						if (bounds.Size.IsEmpty)
							return ReadOnlyArray<ImageDrawing>.Empty;
						sourceBounds = bounds
								.Transform(canvas.Transforms.ToParent);
					}
					else
						sourceBounds = new Extent(Point.Origin,
							canvas.CanvasContext.Resolution.ToSize());

					var size = sourceBounds.Value.Size;
					// The output bitmap takes the size of the source bounds at 96 DPI, so bounds
					// of 400x300 give a 400x300 bitmap.
					resolution = size.ToSizeI();
					var writableBitmap = new WriteableBitmap(
							resolution.Width, resolution.Height,
							96, 96,
							PixelFormats.Bgra32, null);
					await Render(canvas, writableBitmap, sourceBounds);
					// Frozen so the bitmap and its drawing can be read from threads other than the
					// dispatcher's.
					writableBitmap.Freeze();
					var bitmapBounds = new WpfRect(0, 0,
							writableBitmap.PixelWidth,
							writableBitmap.PixelHeight);
					var drawing = new ImageDrawing(writableBitmap, bitmapBounds);
					drawing.Freeze();
					frames.Add(drawing);
				}
				return ReadOnlyArray.AsReadOnlyArray(frames);
			});
		}

		// When sourceBounds is null, it uses an extent at the origin derived from the source
		// height and the destination's aspect ratio.
		protected async Task Render(Canvas source, WriteableBitmap destination,
				Extent? sourceBounds = null) {
			await CanvasContext.Dispatcher.InvokeAsyncChecked(() => {
				var resolution = new OblaRo.Spatial.Size(
						destination.PixelWidth, destination.PixelHeight);
				var sourceBoundsScaled = new Extent(0, 0,
					source.Bounds.Height,
					source.Bounds.Height * resolution.Aspect.Ratio);
				var sourceBoundsArgs = sourceBounds ?? sourceBoundsScaled;
				var lockDuration = new Duration(TimeSpan.FromMilliseconds(10));
				// Waits at most 10 ms for the lock and throws TimeoutException if the lock is not
				// acquired.
				if (destination.TryLock(lockDuration)) {
					try {
						var imageInfo = new SKImageInfo(destination.PixelWidth, destination.PixelHeight,
								SKColorType.Bgra8888);
						// The surface draws straight into the bitmap's back buffer using its
						// stride; Bgra8888 matches the bitmap's Bgra32 layout.
						using (var surface = SKSurface.Create(imageInfo,
								destination.BackBuffer,
								destination.BackBufferStride)) {
							if (surface == null)
								throw new Exception("Failed to create surface for rendering (size is " +
										imageInfo.Width + "x" +
										imageInfo.Height + ")");
							// The scale is the source bound height over the destination pixel
							// height (300 into 600 pixels gives 0.5), and the negative top-left
							// shifts the bounds' corner to the origin.
							var scale = sourceBoundsArgs.Height /
									destination.PixelHeight;
							var scaleMatrix = new OblaRo.Spatial.ScaleTranslateMatrix(
									new OblaRo.Spatial.Vector(scale),
									-sourceBoundsArgs.TopLeft.ToVector());
							surface.Canvas.SetMatrix(scaleMatrix);
							surface.Canvas.Clear(Colors.White);
							var parameters = new SkiaDrawingParameters() {
								ForceAll = true
							};

							// clear the canvas fill and draw the media
							// container on white
							var oldFill = source.Style.Fill;
							var oldMediaFill = source.MediaContainer.Style.Fill;
							try {
								source.Style.Fill = null;
								source.MediaContainer.Style.Fill =
										new Drawing.SolidColorBrush(Colors.White);
								surface.Canvas.Draw(source, parameters);
							}
							finally {
								source.Style.Fill = oldFill;
								source.MediaContainer.Style.Fill = oldMediaFill;
							}
						}
						// Marks the whole bitmap dirty so WPF picks up the new pixels when it is
						// unlocked.
						destination.AddDirtyRect(new Int32Rect(0, 0, imageInfo.Width, imageInfo.Height));
					}
					catch (Exception ex) {
						// Drawing errors are logged rather than rethrown, and the finally block
						// still unlocks the bitmap.
						Log.Handle(ex, LogAspect.Rendering);
					}
					finally {
						destination.Unlock();
					}
				}
				else
					throw new TimeoutException();
			});
		}

		#region BufferedCanvasRenderer

		// Reads the resolution and buffer before dispatching. An existing ImageBrush is updated in
		// place without raising BrushChanged; otherwise a new brush whose absolute viewbox covers
		// the resolution goes through the Brush setter.
		protected override async Task RefreshBrush() {
			var resolutionScale = CanvasContext.ResolutionScale;

			var resolution = CanvasContext.Resolution;
			var buffer = _buffer;

			if (buffer == null) return;
			await CanvasContext.Dispatcher.InvokeAsyncChecked(
					() => {
						if (Brush is ImageBrush oldImageBrush) {
							oldImageBrush.Viewbox = new WpfRect(0, 0,
									resolution.Width, resolution.Height);
							oldImageBrush.ImageSource = buffer;
							return;
						}
						var brush = new ImageBrush(buffer) {
							Viewbox = new WpfRect(0, 0,
								resolution.Width, resolution.Height),
							ViewboxUnits = BrushMappingMode.Absolute,
						};
						var x = brush.CanFreeze;
						Brush = brush;
					});
		}
		// Sizes the new buffer to the current resolution, then calls OnResolutionChanged so the
		// brush points at it.
		protected override void CreateBuffer() {
			if (_isCreatingBuffer || _isDestroyingBuffer) return;
			try {
				_isCreatingBuffer = true;
				_buffer = new WriteableBitmap(
						CanvasContext.Resolution.Width,
						CanvasContext.Resolution.Height,
						96, 96,
						PixelFormats.Bgra32, null);
			}
			finally {
				_isCreatingBuffer = false;
			}
			OnResolutionChanged();
		}
		// Only drops the buffer reference; the current Brush is left unchanged.
		protected override void DestroyBuffer() {
			if (_isCreatingBuffer || _isDestroyingBuffer) return;
			try {
				_isDestroyingBuffer = true;
				_buffer = null;
			}
			finally {
				_isDestroyingBuffer = false;
			}
		}

		#endregion
	}
}
