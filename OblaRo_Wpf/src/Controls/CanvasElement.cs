/*
 * Shows a canvas's rendered output inside this element by building a separate visual tree on the
 * canvas context's own dispatcher thread and linking it in through a HostVisual. After load, each
 * layout pass updates Bounds; a real change in Bounds refits the render container to the content's
 * resolution. Setting ActiveContent moves the brush and resolution event handlers from the old
 * content to the new one and tries to build the render tree. The tree is built at most once, and
 * only when the element is loaded and the content has a canvas context.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using OblaRo.Drawing;
using OblaRo.Services;
using OblaRo.Collections;
using System.Threading.Tasks;
using OblaRo.Extensions;
using OblaRo.Threading;
using Size = OblaRo.Spatial.SizeI;
using Microsoft.Win32.SafeHandles;
using OblaRo.Spatial;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using OblaRo.Windows.Extensions;

namespace OblaRo.Controls
{
	public partial class CanvasElement : VisualElement,
		IHasDispatcher
	{
		#region Dependency Property Registration

		public static readonly DependencyProperty ActiveContentProperty
			= DependencyProperty.Register(
				"ActiveContent",
				typeof(ICanvasList),
				typeof(CanvasElement),
				new UIPropertyMetadata(default(ICanvasList), OnActiveContentChanged));

		#endregion

		/// <summary>
		/// Set by OnLoaded and cleared by OnUnloaded; InitializeRender reads it under _syncLock.
		/// </summary>
		bool _isLoaded;
		/// <summary>
		/// Set under _syncLock as the render tree is claimed, so concurrent InitializeRender calls
		/// from load and from a content change build only one tree; nothing here resets it.
		/// </summary>
		bool _isRenderInitialized;
		Extent _bounds;

		IDispatcher _dispatcher;
		ICanvasList _activeContentInternal;
		readonly object _syncLock = new object();

		public CanvasElement()
		{
			Loaded += CanvasElement_Loaded;
			Unloaded += CanvasElement_Unloaded;

			_dispatcher = new DispatcherProxy(Dispatcher, true);
		}

		public async Task InitializeRender()
		{
			var initialize = false;

			ICanvasContext canvasContext = null;

			// The decision and the flag update share the lock, so only one caller can pass the
			// check; the slow work after it runs outside the lock.
			using (TimedLocker.Lock(_syncLock, true, "InitializeRender"))
			{
				canvasContext = _activeContentInternal?.CanvasContext;

				if (_isLoaded
					&& RenderedCanvas == null
					&& canvasContext != null
					&& !_isRenderInitialized)
				{
					initialize = true;
					_isRenderInitialized = true;
				}
			}

			if (!initialize) return;

			// The HostVisual belongs to this element's thread, while its
			// VisualTargetPresentationSource and the borders below are created on the canvas
			// context's dispatcher, so that thread owns the render tree.
			var host = new HostVisual();
			Child = host;

			await ((IHasDispatcher) canvasContext).Dispatcher.InvokeAsync(() =>
			{
				var presentationSource = new VisualTargetPresentationSource(host);

				var renderedCanvas = new Border
				{
					IsHitTestVisible = false,
					VerticalAlignment = VerticalAlignment.Stretch,
					HorizontalAlignment = HorizontalAlignment.Stretch,
				};

				var renderContainer = new Border
				{
					IsHitTestVisible = false,
					Background = ContentBackground ?? Brushes.Transparent,
					Child = renderedCanvas,
				};

				presentationSource.RootVisual = renderContainer;

				// These are set on the render thread; OnResolutionChanged and
				// OnRendererBrushChanged return early until they are set, so both are called here
				// to apply the state that already exists.
				RenderContainer = renderContainer;
				RenderedCanvas = renderedCanvas;

				OnResolutionChanged();
				OnRendererBrushChanged();
			});
		}

		protected void OnRendererBrushChanged()
		{
			var renderedCanvas = RenderedCanvas;
			renderedCanvas?.Dispatcher.InvokeAsyncChecked(() =>
			{
				var clientBrush = (_activeContentInternal?.Renderer as IWpfCanvasRenderer)?.Brush;
				if (clientBrush == null) return;

				// WPF brushes can only be used on their owning thread, so the renderer's brush
				// must share the dispatcher of the canvas it is assigned to.
				Guard.IsTrue(renderedCanvas.Dispatcher == clientBrush.Dispatcher,
					"areDispatchersEqual");

				renderedCanvas.Background = clientBrush;

			}, DispatcherPriority.Normal);
		}

		protected void OnResolutionChanged()
		{
			var resolution = _activeContentInternal?.CanvasContext.Resolution ?? default(Size);
			var bounds = Bounds;

			// Nothing is laid out until both the content resolution and the element bounds are
			// non-empty.
			if (resolution.IsEmpty || bounds.Size.IsEmpty) return;

			var renderBounds = new Extent(resolution.ToSize());

			var fittedRenderBounds = renderBounds
				.FitWithinBounds(Bounds, true);

			var renderScale = fittedRenderBounds.Size
				.ToVector() / renderBounds.Size.ToVector();

			var translate = fittedRenderBounds.TopLeft
				.ToVector();

			// For example, if the fitted extent is 800x450 with its top-left at (0,75), the
			// container is made 800 wide and 450 high and moved 75 down; this is applied on the
			// container's own thread.
			var renderContainer = RenderContainer;

			renderContainer?.Dispatcher.InvokeAsyncChecked(() =>
			{
				renderContainer.Width = fittedRenderBounds.Width;
				renderContainer.Height = fittedRenderBounds.Height;

				renderContainer.RenderTransform = new TranslateTransform(
					translate.X,
					translate.Y);
				
			}, DispatcherPriority.Normal);
		}

		static void OnActiveContentChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			((CanvasElement)d).OnActiveContentChanged((ICanvasList)e.OldValue, (ICanvasList)e.NewValue);
		}

		/// <summary>
		/// The element follows the new content's renderer brush and resolution instead of the old
		/// content's, and shows the new content (building the render first when it can).
		/// </summary>
		protected void OnActiveContentChanged(ICanvasList oldContent, ICanvasList newContent)
		{
			// The handlers are detached from the old content before the swap, so its later brush
			// or resolution events do not reach this element.
			if (oldContent != null)
			{
				if (oldContent.Renderer is IBufferedCanvasRenderer oldRenderer)
					oldRenderer.BrushChanged -= HandleRendererBrushChanged;

				oldContent.CanvasContext.ResolutionChanged -= HandleResolutionChanged;
			}

			using (TimedLocker.Lock(_syncLock, true, "OnActiveContentChanged"))
			{
				_activeContentInternal = newContent;
			}

			if (newContent != null)
			{
				if (newContent.Renderer is IBufferedCanvasRenderer newRenderer)
					newRenderer.BrushChanged += HandleRendererBrushChanged;

				newContent.CanvasContext.ResolutionChanged += HandleResolutionChanged;
			}

			InitializeRender().HandleFaulted();
			OnResolutionChanged();
			OnRendererBrushChanged();
		}

		/// <summary>
		/// From load on, each layout pass checks the element's bounds, and the render is built
		/// once content is there.
		/// </summary>
		protected void OnLoaded()
		{
			if (_isLoaded) return;

			_isLoaded = true;

			LayoutUpdated += HandleLayoutUpdated;

			UpdateBounds();
			InitializeRender().HandleFaulted();
		}

		/// <summary>
		/// Only the layout handler is removed; the render tree and the content event handlers stay
		/// in place.
		/// </summary>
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

		void UpdateBounds()
		{
			var bounds = Bounds;
			var width = (float)ActualWidth;
			var height = (float)ActualHeight;
			
			// When the actual size matches the stored bounds, returning here avoids replacing
			// Bounds on every layout pass.
			if (bounds.Width.IsEquivalent(width)
				&& bounds.Height.IsEquivalent(height))
					return;

			Bounds = new Extent(
				(float)ActualWidth,
				(float)ActualHeight);
		}

		void CanvasElement_Unloaded(object sender, RoutedEventArgs e)
		{
			OnUnloaded();
		}

		void CanvasElement_Loaded(object sender, RoutedEventArgs e)
		{
			OnLoaded();
		}

		void HandleLayoutUpdated(object sender, EventArgs e)
		{
			UpdateBounds();
		}

		public Extent Bounds
		{
			get => _bounds;
			private set
			{
				var currentBounds = _bounds;
				// OnBoundsChanged runs only when the new extent differs from the current one.
				if (currentBounds.IsEquivalent(value)) return;

				_bounds = value;
				OnBoundsChanged();
			}
		}

		public ICanvasList ActiveContent
		{
			get => (ICanvasList)GetValue(ActiveContentProperty);
			set => SetValue(ActiveContentProperty, value);
		}

		void HandleRendererBrushChanged(object sender, EventArgs e)
		{
			OnRendererBrushChanged();
		}

		void HandleResolutionChanged(object sender, ValueChangeEventArgs<SizeI> e)
		{
			OnResolutionChanged();
		}

		Border RenderedCanvas { get; set; }
		Border RenderContainer { get; set; }
		public Brush ContentBackground { get; set; }
		IDispatcher IHasDispatcher.Dispatcher => _dispatcher;
	}
}
