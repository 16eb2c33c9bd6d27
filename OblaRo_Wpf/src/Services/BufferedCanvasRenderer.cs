/*
 * Serves as the base for renderers that draw a canvas list's active canvas into a buffer and
 * expose the result as a brush and as exportable images. Subclasses supply Capture, RefreshBrush,
 * CreateBuffer and DestroyBuffer. Reference counting drives the lifetime: the first reference
 * creates the buffer and subscribes to resolution changes, and the last reference undoes both. A
 * resolution change calls OnResolutionChanged, which refreshes the brush and logs any fault. The
 * clipboard and file exports take a single combined capture, optionally rescale it to a target
 * pixel height, and encode it as PNG.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using OblaRo;
using OblaRo.Collections;
using OblaRo.Drawing;
using OblaRo.Printing;
using OblaRo.Spatial;
using OblaRo.Threading;
using OblaRo.Extensions;
using Brush = System.Windows.Media.Brush;
using ImageDrawing = System.Windows.Media.ImageDrawing;

namespace OblaRo.Services {
	public abstract partial class BufferedCanvasRenderer : ReferenceCounter,
			IBufferedCanvasRenderer {

		/// <summary>
		/// Backing field for Brush, assigned only through the protected setter by subclasses.
		/// </summary>
		private Brush _brush;

		#region ICanvasRenderer.Implementation

		public ICanvasContext					CanvasContext => Owner.CanvasContext;
		public IDispatcher						Dispatcher =>
													CanvasContext.Dispatcher;
		public ICanvasList						Owner { get; }
		object IHasOwner.Owner => Owner;

		#endregion

		#region IBufferedCanvasRenderer Implementation

		public abstract Task<IReadOnlyArray<ImageDrawing>> Capture(
				bool clearBackground, bool clipToMediaBounds,
				bool splitLayers);

		public event EventHandler BrushChanged;

		public Brush Brush {
			get => _brush;
			protected set {
				Brush oldValue = default;
				// When Notifier.SetProperty reports a change, BrushChanged is raised and then a
				// property change notification follows.
				if (Notifier.SetProperty(ref _brush, value, out oldValue,
						true, nameof(Brush))) {
					Notifier.RaiseEvent(BrushChanged, false);
					OnPropertyChanged(nameof(Brush));
				}
			}
		}

		#endregion
		#region Members
		
		public BufferedCanvasRenderer(ICanvasList owner) {
			Owner = owner;
		}

		/// <summary>
		/// A null capture does nothing. The scale keeps the aspect ratio, so a 1920x1080 capture
		/// with verticalResolution 540 gets scale 0.5 on both axes and becomes 960x540.
		/// </summary>
		public async Task CopyToClipboard(int? verticalResolution = null) {
			var capture = await CaptureBitmap();
			if (capture != null) {
				if (verticalResolution != null) {
					var scale =
							(float)verticalResolution.Value /
							capture.PixelHeight;
					capture = new TransformedBitmap(
							capture, new System.Windows.Media.ScaleTransform(
							scale, scale));
				}
				// PNG encoding happens before dispatching, and the clipboard calls are marshalled
				// to the application's dispatcher thread.
				var stream = new System.IO.MemoryStream();
				var encoder = new PngBitmapEncoder();
				encoder.Frames.Add(BitmapFrame.Create(capture));
				encoder.Save(stream);
				await System.Windows.Application.Current.Dispatcher.InvokeAsync(
						() => {
							System.Windows.Clipboard.Clear();
							var dataObj = new System.Windows.DataObject();
							dataObj.SetImage(capture);
							// The clipboard gets both a bitmap and a "PNG" stream entry, and
							// copy=true keeps the data after the application exits; the stream is
							// closed afterwards.
							dataObj.SetData("PNG", stream, false);
							System.Windows.Clipboard.SetDataObject(dataObj, true);
							stream.Close();
						});
			}
		}
		public virtual void InvalidateCache() { }
		/// <summary>
		/// Scales the same way as CopyToClipboard, and FileMode.Create overwrites any existing file
		/// at path.
		/// </summary>
		public async Task SaveToFile(string path, int? verticalResolution = null) {
			var capture = await CaptureBitmap();
			if (capture != null) {
				if (verticalResolution != null) {
					var scale =
							(float)verticalResolution.Value /
							capture.PixelHeight;
					capture = new TransformedBitmap(
							capture, new System.Windows.Media.ScaleTransform(
							scale, scale));
				}
				var fileStream = new System.IO.FileStream(path,
						System.IO.FileMode.Create);
				var encoder = new PngBitmapEncoder();
				encoder.Frames.Add(BitmapFrame.Create(capture));
				encoder.Save(fileStream);
				fileStream.Close();
			}
		}
		/// <summary>
		/// Yields null when the capture is empty (FirstOrDefault gives null) or when the drawing's
		/// source is not a BitmapSource.
		/// </summary>
		public async Task<System.Windows.Media.Imaging.BitmapSource> CaptureBitmap()
				=> (await Capture())?.ImageSource as
				System.Windows.Media.Imaging.BitmapSource;
		/// <summary>
		/// Clears backgrounds, clips to the media bounds and merges the layers, so at most one
		/// drawing matters.
		/// </summary>
		public async Task<System.Windows.Media.ImageDrawing> Capture()
				=> (await Capture(true, true, false)).FirstOrDefault();

		#region ReferenceCounter

		protected override void OnFirstReferenceAdded(
				CancellationToken token) {
			base.OnFirstReferenceAdded(token);
			// Cancellation is checked before any buffer is created or any handler is attached.
			token.ThrowIfCancellationRequested();
			CreateBuffer();
			CanvasContext.ResolutionChanged += HandleResolutionChanged;
		}
		protected override void OnLastReferenceRemoved() {
			// Unsubscribes before the buffer is destroyed, so resolution changes no longer reach a
			// renderer without a buffer.
			CanvasContext.ResolutionChanged -= HandleResolutionChanged;
			base.OnLastReferenceRemoved();
			DestroyBuffer();
		}

		#endregion

		#endregion
		#region Logic

		protected abstract Task RefreshBrush();

		/// <summary>
		/// The brush is brought to the canvas context's new resolution.
		/// </summary>
		protected virtual void OnResolutionChanged() =>
			RefreshBrush().HandleFaulted(LogAspect.Rendering);
		/// <summary>
		/// Called from the first and last reference callbacks respectively.
		/// </summary>
		protected abstract void CreateBuffer();
		protected abstract void DestroyBuffer();

		#endregion
		#region Event Handler

		private void HandleResolutionChanged(object sender,
				ValueChangeEventArgs<SizeI> e) {
			OnResolutionChanged();
		}

		#endregion
	}
}
