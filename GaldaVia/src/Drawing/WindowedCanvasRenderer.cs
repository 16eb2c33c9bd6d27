/*
 * Renders a canvas into a hidden, off-screen WPF window and exposes that content as a VisualBrush
 * sized to the canvas resolution. CreateBuffer and DestroyBuffer both run on the canvas
 * dispatcher. Two flags make each one skip while either is already running. CreateBuffer finishes
 * by calling OnResolutionChanged. RefreshBrush retitles the buffer window and either resizes the
 * existing brush's viewbox or builds a new brush. The class is registered both as the WPF renderer
 * and as the print renderer.
 */
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using OblaRo.Extensions;
using OblaRo.Services;
using OblaRo.Properties;
using OblaRo.Threading;

namespace OblaRo.Drawing;

[ServiceRegistration(
	ServiceInstanceScope.SingleContainerScope,
	typeof(Services.IWpfCanvasRenderer),

	// HACK:	register an implementation for the master {IPrintCanvasRenderer} interface,
	//			which currently doesn't have any platform-specific ones.
	typeof(Printing.IPrintCanvasRenderer),
	typeof(ICanvasRenderer)
	)]
public class WindowedCanvasRenderer
	: WpfCanvasRenderer, Printing.IPrintCanvasRenderer
{
	public WindowedCanvasRenderer(ICanvasList owner)
		: base(owner)
	{
	}

	protected override async Task RefreshBrush()
	{
		float scale = CanvasContext.ResolutionScale;
		var resolution = CanvasContext.Resolution;

		// The buffer window and visual are read once before the await, so the dispatcher callback
		// works on these captured references.
		var o = _buffer;
		var v = Visual;

		// Update window title, if there is one.
		if (o is not null)
		{
			// The N0 and P0 formats show a width of 1920 as 1,920 and a scale of 1.5 as about 150
			// percent, following the current culture.
			var title = $"{Resources.App_Name} Buffer: {resolution.Width:N0}x{resolution.Height:N0} @ {scale:P0} {ToString()}";
			o.Title = title;
		}

		// Can't make a prev of nothing.
		if (v is null)
			return;

		await CanvasContext.Dispatcher.InvokeAsyncChecked(() =>
		{
			// Update viewbox if we can.
			if (Brush is VisualBrush visualBrush)
			{
				// When a VisualBrush already exists, only its viewbox is resized, so the brush
				// instance stays the same.
				visualBrush.Viewbox = new Rect(0, 0, resolution.Width, resolution.Height);
				return;
			}

			// Create a brush from the complete visual element.
			var brush = new VisualBrush(v)
			{
				Viewbox = new Rect(0, 0, resolution.Width, resolution.Height),
				ViewboxUnits = BrushMappingMode.Absolute,
			};

			Brush = brush;
		});
	}

	private bool _isCreatingBuffer;
	private bool _isDestroyingBuffer;
	private Window _buffer;
	protected override void CreateBuffer()
	{
		CanvasContext.Dispatcher.InvokeAsyncChecked(() =>
			{
				// A create or destroy request that arrives while either is running is dropped
				// rather than queued.
				if (_isCreatingBuffer || _isDestroyingBuffer)
					return;

				try
				{
					_isCreatingBuffer = true;
					var resolution = CanvasContext.Resolution;

					// An existing visual and element are reused, so recreating the buffer keeps
					// the same canvas content.
					var v = Visual ?? new Windows.Controls.CanvasContainerVisual(CanvasContext);
					var el = VisualElement ?? new Controls.VisualElement();

					el.Child = v;
					v.IsAttached = true;

					// The window is hidden, kept out of the taskbar and placed at -10000,-10000,
					// so it never appears on screen even though it is shown.
					var w = new Window()
					{
						WindowStartupLocation = WindowStartupLocation.Manual,
						HorizontalAlignment = HorizontalAlignment.Left,
						VerticalAlignment = VerticalAlignment.Top,
						ShowInTaskbar = false,
						Visibility = Visibility.Hidden,
						Left = -10000,
						Top = -10000,
						Content = el,
						SizeToContent = SizeToContent.Manual,
					};

					// Hack: without showing the window, we won't get actual visual element sizes.
					w.Show();

					// Forces the native window handle to exist, so the content is hosted in a real
					// window.
					_ = new WindowInteropHelper(w).EnsureHandle();

					VisualElement = el;
					Visual = v;
					_buffer = w;
				}
				finally
				{
					_isCreatingBuffer = false;
				}

				// Runs after the creating flag is cleared, so a resolution handler that touches
				// the buffer is not blocked by the guard.
				OnResolutionChanged();
			})
			.HandleFaulted();
	}
	protected override void DestroyBuffer()
	{
		CanvasContext.Dispatcher.InvokeAsyncChecked(() =>
			{
				if (_isCreatingBuffer || _isDestroyingBuffer)
					return;

				try
				{
					_isDestroyingBuffer = true;

					// The field is cleared before teardown, so a RefreshBrush call made during
					// teardown no longer retitles this window.
					var w = _buffer;
					_buffer = null;

					if (w is not null)
					{
						if (w.Content is Controls.VisualElement el)
						{
							// Detaches the canvas visual and empties both content slots, so the
							// visual can be re-hosted by a later CreateBuffer.
							if (el.Child is Windows.Controls.CanvasContainerVisual c)
								c.IsAttached = false;

							el.Child = null;
						}

						w.Content = null;

						// Close is only called on a window that is loaded.
						if (w.IsLoaded)
							w.Close();
					}
				}
				finally
				{
					_isDestroyingBuffer = false;
				}
			})
			.HandleFaulted();
	}
}
