/*
 * A WPF element that shows the active canvas list's rendering through a HostVisual whose content
 * is built on the canvas context's own dispatcher. Loading marks the element live, tracks its
 * actual size on each layout pass and tries to initialize rendering. Assigning ActiveContent moves
 * the renderer's brush and resolution subscriptions from the old list to the new one and tries
 * again. Initialization proceeds only when the element is loaded, a context exists and nothing has
 * been built yet. Size changes flow through Bounds to OnResolutionChanged.
 */
using System;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using OblaRo.Drawing;
using OblaRo.Extensions;
using OblaRo.Services;
using OblaRo.Windows.Services;
using OblaRo.Spatial;
using OblaRo.Windows;
using OblaRo.Threading;

namespace OblaRo.Windows.Controls
{
	public partial class CanvasElement : VisualElement, IHasDispatcher
	{
		#region Fields

		public static readonly DependencyProperty ActiveContentProperty = DependencyProperty.Register(
			"ActiveContent", typeof(ICanvasList), typeof(CanvasElement), new UIPropertyMetadata(null, OnActiveContentChanged)
		);

		private bool _isLoaded;
		private bool _isRenderInitialized;
		private Extent _bounds;

		#endregion

		public CanvasElement()
		{
			Loaded += CanvasElement_Loaded;
			Unloaded += CanvasElement_Unloaded;

			// Wraps this element's own dispatcher; it is exposed only through the explicit
			// IHasDispatcher implementation.
			_dispatcher = new DispatcherProxy(base.Dispatcher, true);
		}

		#region Properties

		public Extent Bounds
		{
			get { return _bounds; }
			private set
			{
				// Equivalent extents are ignored, so OnBoundsChanged runs only on a real size
				// change.
				if (_bounds.IsEquivalent(value))
					return;

				_bounds = value;
				OnBoundsChanged();
			}
		}

		public ICanvasList ActiveContent
		{
			get { return (ICanvasList)GetValue(ActiveContentProperty); }
			set { SetValue(ActiveContentProperty, value); }
		}

		#endregion

		#region Internals

		private Border RenderedCanvas { get; set; }

		private Border RenderContainer { get; set; }

		public Brush ContentBackground { get; set; }

		private readonly Object _syncLock = new Object();
		private ICanvasList _activeContentInternal;

		public async Task InitializeRender()
		{
			var renderInit = false;
			ICanvasContext context = null;

			// The checks and the flag update share one lock, so concurrent calls from loading and
			// from a content change cannot both build the render tree.
			using (TimedLocker.Lock(_syncLock, true))
			{
				context = _activeContentInternal?.CanvasContext;
				if (_isLoaded && RenderedCanvas == null && context != null && !_isRenderInitialized)
				{
					renderInit = true;
					_isRenderInitialized = true;
				}
			}

			// Make sure our VW's are initialized
			if (!renderInit) return;

			
			// The HostVisual is attached here on this element's thread; its content is supplied
			// from the context's thread through the VisualTargetPresentationSource.
			var host = new HostVisual();
			this.Child = host;

			// The Borders and presentation source are created on the context's dispatcher because
			// WPF visuals belong to the thread that creates them. The cast throws if the context
			// does not implement IHasDispatcher.
			await ((IHasDispatcher)context).Dispatcher.InvokeAsync(
				() =>
				{
					var vts = new VisualTargetPresentationSource(host);

					var render = new Border()
					{
						IsHitTestVisible = false,
						VerticalAlignment = VerticalAlignment.Stretch,
						HorizontalAlignment = HorizontalAlignment.Stretch
					};

					var renderContainer = new Border()
					{
						IsHitTestVisible = false,
						Background = ContentBackground ?? Brushes.Transparent
					};

					renderContainer.Child = render;

					vts.RootVisual = renderContainer;

					RenderContainer = renderContainer;
					RenderedCanvas = render;

					OnResolutionChanged();
					OnRendererBrushChanged();
				},
				default
				);

		}

		protected void OnLoaded()
		{
			// Guards against a repeated Loaded so LayoutUpdated is subscribed only once.
			if (_isLoaded) return;

			_isLoaded = true;
			UpdateBounds();

			LayoutUpdated += HandleLayoutUpdated;

			// Started without awaiting; any fault is passed to HandleFaulted instead of being
			// thrown here.
			InitializeRender().HandleFaulted(LogAspect.Computer);
		}

		protected void OnUnloaded()
		{
			if (!_isLoaded) return;

			_isLoaded = false;
			LayoutUpdated -= HandleLayoutUpdated;
		}

		protected void OnBoundsChanged()
		{
			OnResolutionChanged();
		}

		private void UpdateBounds()
		{
			var currentBounds = Bounds;
			// The double sizes are narrowed to float, so 100.4 becomes 100.4f before comparison.
			var newWidth = (float)ActualWidth;
			var newHeight = (float)ActualHeight;

			if (currentBounds.Width.IsEquivalent(newWidth) && currentBounds.Height.IsEquivalent(newHeight)) return;

			Bounds = new Extent(newWidth, newHeight);
		}

		#endregion

		private void CanvasElement_Unloaded(object sender, RoutedEventArgs e)
		{
			OnUnloaded();
		}

		private void CanvasElement_Loaded(object sender, RoutedEventArgs e)
		{
			OnLoaded();
		}

		private void HandleLayoutUpdated(object sender, EventArgs e)
		{
			UpdateBounds();
		}

		private void HandleRendererBrushChanged(object sender, EventArgs e)
		{
			OnRendererBrushChanged();
		}

		private void HandleResolutionChanged(object sender, ValueChangeEventArgs<SizeI> e)
		{
			OnResolutionChanged();
		}

		private static void OnActiveContentChanged(DependencyObject o, DependencyPropertyChangedEventArgs args)
		{
			var canvasElement = (CanvasElement)o;
			var oldList = args.OldValue as ICanvasList;
			var newList = args.NewValue as ICanvasList;

			// Only renderers implementing IWindowsCanvasRenderer get subscriptions; other
			// renderers are ignored.
			if (oldList?.Renderer is IWindowsCanvasRenderer oldRenderer)
			{
				oldRenderer.BrushChanged -= canvasElement.HandleRendererBrushChanged;
				oldRenderer.CanvasContext.ResolutionChanged -= canvasElement.HandleResolutionChanged;
			}

			if (newList?.Renderer is IWindowsCanvasRenderer newRenderer)
			{
				newRenderer.BrushChanged += canvasElement.HandleRendererBrushChanged;
				newRenderer.CanvasContext.ResolutionChanged += canvasElement.HandleResolutionChanged;
			}

			canvasElement._activeContentInternal = newList;
			// Runs after the new list is stored so it reads the new context; if rendering was
			// already initialized, this returns without rebuilding.
			canvasElement.InitializeRender().HandleFaulted(LogAspect.Computer);
			canvasElement.OnRendererBrushChanged();

		}

		#region IHasDispatcher Impl

		IDispatcher IHasDispatcher.Dispatcher => _dispatcher;

		private readonly IDispatcher _dispatcher;

		#endregion
	}
}
