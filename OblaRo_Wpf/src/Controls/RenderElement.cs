/*
 * Shows a renderer's bitmap output inside this element. Refresh uses the renderer's own dispatcher
 * to build an Image under a HostVisual through a VisualTargetPresentationSource. That Image shows
 * the bitmap of a WriteableBitmapRenderTarget. HandleLayoutUpdated copies ActualWidth and
 * ActualHeight into Bounds. A changed Bounds calls OnBoundsChanged, which sizes and offsets the
 * Image so the content resolution fits within the bounds. Refresh does nothing until the renderer
 * supplies a dispatcher.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using OblaRo.Extensions;
using OblaRo.Graphics;
using OblaRo.Spatial;
using OblaRo.Threading;
using OblaRo.Windows.Extensions;

namespace OblaRo.Controls;

public partial class RenderElement : VisualElement, IHasDispatcher
{
	/// <summary>
	/// Changes to Renderer are routed to OnActiveContentChanged.
	/// </summary>
	public static readonly DependencyProperty RendererProperty = DependencyProperty.Register("Renderer", typeof(IRenderer), typeof(RenderElement), new UIPropertyMetadata(null, OnActiveContentChanged));

	private Extent _bounds;
	private IDispatcher _dispatcher;
	private IRenderer _activeContentInternal;

	public RenderElement()
	{
		Loaded += HostElement_Loaded;
		_dispatcher = new DispatcherProxy(Dispatcher, dispatchAllSynchronouslyWhenSynchronized: true);
	}

	public async Task Refresh()
	{
		// The dispatcher comes from the renderer itself; when it is missing, Refresh returns
		// before touching Child.
		IDispatcher dispatcher = ((IHasDispatcher)_activeContentInternal)?.Dispatcher;
		if (dispatcher == null)
		{
			return;
		}

		// The first refresh builds the host and Image; later refreshes only rebind the bitmap on
		// the existing Image.
		HostVisual host = Child as HostVisual;
		if (host == null)
		{
			host = new HostVisual();
			Child = host;

			await dispatcher.InvokeAsync(() =>
			{
				// The source and Image are created on the renderer's dispatcher, so they belong to
				// that thread; this is why OnBoundsChanged updates the Image through
				// render.Dispatcher.
				var context = new VisualTargetPresentationSource(host);
				var render = new Image
				{
					IsHitTestVisible = false,
					VerticalAlignment = VerticalAlignment.Stretch,
					HorizontalAlignment = HorizontalAlignment.Stretch,
					Stretch = Stretch.Uniform
				};

				if (_activeContentInternal?.Target is WriteableBitmapRenderTarget { Bitmap: var bitmap })
				{
					render.Source = bitmap;
				}

				Image = render;
				context.RootVisual = render;
			});
		}
		else
		{
			await dispatcher.InvokeAsyncChecked(() =>
			{
				var render = Image;
				if (render != null)
				{
					if (_activeContentInternal?.Target is WriteableBitmapRenderTarget { Bitmap: var bitmap })
					{
						render.Source = bitmap;
					}
				}
			});
		}

		// Sizing is applied again because the Image or its bitmap may have just changed.
		OnBoundsChanged();
	}

	private void UpdateBounds()
	{
		var bounds = Bounds;
		float width = (float)ActualWidth;
		float height = (float)ActualHeight;
		// Sizes within tolerance count as unchanged, so no new Bounds is set.
		if (bounds.Width.IsEquivalent(width)
			&& bounds.Height.IsEquivalent(height))
		{
			return;
		}

		Bounds = new Extent(width, height);
	}

	protected void OnBoundsChanged()
	{
		// Without a bitmap target the resolution stays default, so nothing is resized.
		var contentResolution = _activeContentInternal?.Target is WriteableBitmapRenderTarget target ? target.Resolution : default;
		var hostBounds = Bounds;
		if (contentResolution.IsEmpty || hostBounds.Size.IsEmpty)
		{
			return;
		}

		var nativeExtent = new Extent(contentResolution.ToSize());
		var fittedRenderBounds = nativeExtent.FitWithinBounds(Bounds);
		var fit = fittedRenderBounds.Size.ToVector() / nativeExtent.Size.ToVector();
		var translate = fittedRenderBounds.TopLeft.ToVector();
		var render = Image;
		render?.Dispatcher.InvokeAsyncChecked(() =>
		{
			render.Width = fittedRenderBounds.Width;
			render.Height = fittedRenderBounds.Height;
			render.RenderTransform = new TranslateTransform(translate.X, translate.Y);
		});
	}

	private void HandleLayoutUpdated(object sender, EventArgs e)
	{
		UpdateBounds();
	}

	public IRenderer Renderer
	{
		get => (IRenderer) GetValue(RendererProperty);
		set => SetValue(RendererProperty, value);
	}

	public Extent Bounds
	{
		get => _bounds;
		private set
		{
			var current = _bounds;
			// An equivalent extent leaves _bounds alone and raises no OnBoundsChanged.
			if (current.IsEquivalent(value))
			{
				return;
			}

			_bounds = value;
			OnBoundsChanged();
		}
	}

	private System.Windows.Controls.Image? Image { get; set; }

	#region Implementation of IHasDispatcher

	IDispatcher IHasDispatcher.Dispatcher => _dispatcher;

	#endregion
}
