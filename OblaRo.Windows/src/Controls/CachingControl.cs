using System.Linq;
using System.Windows;
using System.Windows.Media;

using OblaRo.Extensions;
using OblaRo.Services;
using OblaRo.Spatial;
using OblaRo.Threading;
using OblaRo.Windows.Services;
using OblaRo.Controls;

namespace OblaRo.Windows.Controls
{
	/// <summary>
	/// Defines the base class for all <see cref="DrawingVisual"/> caching controls.
	/// </summary>
	public class CachingControl : ObservableControl, ICachingVisual, IHasDispatcher {
		/// <summary>
		/// Binds the canvas context after the parameterless constructor runs, so any cache context
		/// already set receives it as well.
		/// </summary>
		public CachingControl(ICanvasContext canvasContext)
			: this() {
			CanvasContext = canvasContext;
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="CachingControl"/> class.
		/// </summary>
		protected CachingControl() {
			ClipToBounds = false;
		}

		#region ICachingVisual Members

		/// <summary>
		/// Leaves the shared image cache intact and does not force a redraw. The public overload
		/// clears the cache.
		/// </summary>
		void ICachingVisual.InvalidateRender() {
			InvalidateRenderInternal(false, false);
		}

		void ICachingVisual.Render() {
			InvalidateVisual();
		}

		#endregion

		/// <summary>
		/// Invalidates the render of the control.
		/// </summary>
		/// <param name="validate">whether the invalidated rendering should also occur immediately.</param>
		public virtual void InvalidateRender(bool validate = false) {
			// Also discards the cache context's image, so the next render draws everything again.
			InvalidateRenderInternal(true, validate);
		}

		/// <summary>
		/// Generates a <see cref="ImageDrawing"/> cache containing anything drawn by <see cref="Render"/>.
		/// </summary>
		/// <param name="bounds">The bounds of the captured image.  If none, just use the <see cref="FullCacheBounds"/>.</param>
		/// <param name="enhancementFactor">An enhancement factor to pass on to <see cref="CacheContext{Control}.Capture"/> if capturing.</param>
		/// <returns>An <see cref="ImageDrawing"/> instance.</returns>
		public virtual ImageDrawing Capture(Extent? bounds = null, float enhancementFactor = 1) {
			// Returns null when no cache context has been set.
			return CacheContext?.Capture(bounds, enhancementFactor);
		}

		/// <inheritdoc/>
		public override string ToString() {
			return this.ToDiagnostic(CanvasContext);
		}

		/// <summary>
		/// Draws the content into a <see cref="DrawingContext"/> object.
		/// </summary>
		/// <param name="context">the <see cref="DrawingContext"/> object to draw to.</param>
		/// <remarks>Called when drawing a <see cref="DrawingVisual"/> instance is loading its content.
		/// When this control is cacheable, this is generally only called once unless <see cref="InvalidateRender(bool)"/> is called.</remarks>
		/// <returns><c>true</c> if <see cref="IsRenderValid"/> should be set to <c>true</c>.</returns>
		protected virtual bool Render(DrawingContext context) {
			return true;
		}

		/// <summary>
		/// Called when <see cref="CanvasContext"/> is bound to this control.
		/// </summary>
		/// <param name="canvasContext">The bound canvas context.</param>
		protected virtual void BindCanvasContext(ICanvasContext canvasContext) {
			// With no cache context, only the measure is invalidated.
			var context = CacheContext;
			if (context != null) {
				CacheContext.CanvasContext = canvasContext;
			}

			InvalidateMeasure();
		}

		/// <summary>
		/// Called when <see cref="CanvasContext"/> is unbound from this control.
		/// </summary>
		/// <param name="canvasContext">The unbound canvas context.</param>
		protected virtual void UnbindCanvasContext(ICanvasContext canvasContext) {
		}

		/// <inheritdoc/>
		protected override void BindDataContext(object dataContext) {
			base.BindDataContext(dataContext);
			// A view model that carries a canvas context replaces the current one. Any other data
			// context leaves the canvas context unchanged.
			if (dataContext is IHasCanvasContext viewModel) {
				CanvasContext = viewModel.CanvasContext;
			}
		}

		/// <summary>
		/// Sets the visibility of the contents of this control.
		/// </summary>
		/// <remarks>
		/// This is typically called after the bitmap for the visual is cached
		/// in order to hide the actual (and possibly expensive to render) visual contents.  
		/// It could also be used for other reasons such as preventing rendering a visual that
		/// 	is only used for the cache.
		/// </remarks>
		protected virtual void SetContentVisible(bool visible) {
			foreach (var child in Children.OfType<UIElement>()) {
				child.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
			}
		}

		/// <summary>
		/// Called when any render (such as <see cref="IsRenderValid"/>) invalidation occurs.
		/// </summary>
		protected virtual void OnRenderInvalidated() {
		}

		/// <inheritdoc/>
		protected sealed override void OnRender(DrawingContext context) {
			base.OnRender(context);
			// When an ancestor already shows a valid cached image, drawing here would only repeat
			// what that image holds.
			if (!CanRender || HasCachedAncestor) {
				return;
			}

			var invalidateOthers = false;
			var cacheContext = CacheContext;
			using (TimedLocker.Lock(SyncRoot)) {
				// First preference is to reuse an existing cache without capturing a new one.
				if (IsCacheable && cacheContext != null && cacheContext.TryGetCache(false, out ImageDrawing cache)) {
					// we have a valid cache of the drawing, so just use it instead of rendering
					OnDrawingCache();
					context.DrawDrawing(cache);
					return;
				}

				OnRendering();
				if (Render(context)) { // render everything as normal if no cache exists
					IsRenderValid = true;
				}

				// When the cache context captures on render, the fresh image is drawn on top of
				// the normal drawing just produced.
				if (IsCacheable && cacheContext != null && cacheContext.CacheOnRender && cacheContext.TryGetCache(true, out cache)) {
					// now use the newly cached bitmap instead of what we just drew above, even if we're not being drawn
					// onto another caching control
					OnDrawingCache();
					context.DrawDrawing(cache);
					invalidateOthers = true;
				}
			}

			// if this control is a source in the cache context,
			// we may own the cache, so we need to invalidate others once we've validated one
			if (invalidateOthers) {
				var sources = cacheContext.ReadOnlySources;
				foreach (var source in sources.Where(s => s != this)) {
					source.InvalidateRenderInternal(false, true);
				}
			}
		}

		/// <inheritdoc/>
		protected override void OnLoading() {
			base.OnLoading();
			CacheContext?.AddSource(this);
		}

		/// <inheritdoc/>
		protected override void OnUnloaded() {
			base.OnUnloaded();
			CacheContext?.RemoveSource(this);
		}

		/// <summary>
		/// Called when starting to render.
		/// </summary>
		protected virtual void OnRendering() {
			SetContentVisible(true);
		}

		/// <summary>
		/// Called when a cached image is being rendered.
		/// </summary>
		protected virtual void OnDrawingCache() {
			// Children are hidden only while the cache is valid, so they are never hidden behind a
			// stale or missing image.
			if (CacheContext?.IsCacheValid ?? false) {
				SetContentVisible(false);
			}
		}

		private void InvalidateRenderInternal(bool invalidateCache, bool validate) {
			// Clearing both flags means the next render draws in full and any transform state is
			// treated as stale.
			IsRenderValid = false;
			IsTransformValid = false;
			if (invalidateCache) {
				CacheContext?.InvalidateCache();
			}

			OnRenderInvalidated();
			if (validate) {
				InvalidateVisual();
			}
		}

		/// <summary>
		/// When overridden in a derived class, indicates whether the control is allowed to render.
		/// </summary>
		protected virtual bool CanRender => IsMeasureValid && IsLoaded;

		/// <summary>
		/// Gets whether any visual containers are cachable and have a valid render cache
		/// </summary>
		protected bool HasCachedAncestor {
			get {
				// The walk stops at the first parent that is not a CachingControl, even if caching
				// controls sit above it.
				if (Parent is not CachingControl parent) {
					return false;
				}

				// if not cacheable or not cached, keep going up
				if (!parent.IsCacheable || parent.CacheContext?.IsCacheValid != true) {
					return parent.HasCachedAncestor;
				}

				return true; // otherwise, stop processing since we have a cached ancestor
			}
		}

		/// <summary>
		/// Gets whether the transformation for this control is valid and no re-rendering has occurred.
		/// </summary>
		protected bool IsTransformValid { get; private set; }

		/// <summary>
		/// Gets the associated <see cref="IWpfMediaProvider"/>.
		/// </summary>
		protected IWpfMediaProvider MediaProvider => (IWpfMediaProvider)CanvasContext?.MediaProvider;

		/// <summary>
		/// Gets whether the render cache is enabled in the presentation settings.
		/// </summary>
		protected bool IsCacheSettingEnabled {
			get {
				var canvasContext = CanvasContext;
				if (canvasContext == null) {
					return false;
				}

				return canvasContext.AppSettings.Presentation.IsRenderCacheEnabled;
			}
		}

		/// <inheritdoc/>
		public bool IsRenderValid { get; private set; }

		/// <summary>
		/// Gets the full cache bounds for this control if the <see cref="CacheContext{Control}.FullCache"/> option is enabled.
		/// </summary>
		/// <remarks>Defaults to the descendant bounds of this control.</remarks>
		public virtual Extent FullCacheBounds {
			get {
				var bounds = VisualTreeHelper.GetDescendantBounds(CaptureTarget);
				// Empty descendant bounds have infinite width and height, so they map to a default
				// extent instead.
				if (double.IsInfinity(bounds.Width) || double.IsInfinity(bounds.Height)) {
					return default;
				}

				return bounds.ToExtent();
			}
		}

		/// <summary>
		/// Gets the visual that is rendered during a capture. 
		/// </summary>
		public virtual Visual CaptureTarget => this;

		/// <summary>
		/// Gets a scaling transformation to use when capturing images.
		/// </summary>
		/// <remarks>This can be used to generate areas that are larger or smaller than the <see cref="FullCacheBounds"/>.</remarks>
		public virtual Spatial.Vector CaptureScale => new(1f);

		/// <summary>
		/// Gets the associated <see cref="ICanvasContext"/> instance.
		/// </summary>
		public ICanvasContext CanvasContext {
			get => _canvasContext;
			private set {
				// Assigning the same context again does nothing. The previous context is always
				// unbound before the new one is bound.
				if (!Notifier.SetProperty(ref _canvasContext, value, out var previous, propertyName: nameof(CanvasContext))) {
					return;
				}

				if (previous != null) {
					UnbindCanvasContext(previous);
				}

				if (value != null) {
					BindCanvasContext(value);
				}

				OnPropertyChanged(nameof(CanvasContext));
			}
		}

		/// <summary>
		/// Gets the <see cref="CacheContext{TControl}"/> that is used when rendering.
		/// </summary>
		public CacheContext<CachingControl> CacheContext {
			get => _cacheContext;
			set {
				if (!Notifier.SetProperty(ref _cacheContext, value, out var previous, propertyName: nameof(CacheContext))) {
					return;
				}

				// The control is registered with at most one cache context at a time. The new
				// context receives the current canvas context before the control is added as a
				// source.
				previous?.RemoveSource(this);

				var canvasContext = CanvasContext;
				if (value != null) {
					if (canvasContext != null) {
						value.CanvasContext = canvasContext;
					}
					value.AddSource(this);
				}

				if (CanRender) {
					InvalidateRenderInternal(false, true);
				}

				OnPropertyChanged(nameof(CacheContext));
			}
		}


		/// <summary>
		/// Gets or sets whether the rendering of this visual should be cached.
		/// </summary>
		public bool IsCacheable {
			get => _isCacheable;
			set {
				if (!Notifier.SetProperty(ref _isCacheable, value, nameof(IsCacheable))) {
					return;
				}

				// Any change to this flag creates a cache context if none exists. Turning caching
				// off keeps the existing context.
				CacheContext ??= new CacheContext<CachingControl>();
				OnPropertyChanged(nameof(IsCacheable));
			}
		}

		CacheContext<CachingControl> _cacheContext;
		ICanvasContext _canvasContext;
		bool _isCacheable;
	}
}
