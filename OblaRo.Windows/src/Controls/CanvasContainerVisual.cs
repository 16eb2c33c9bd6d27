using System;
using System.Collections.Generic;
using System.Linq;

using OblaRo.Collections;
using OblaRo.Drawing;
using OblaRo.Drawing.Effects;
using OblaRo.Services;
using OblaRo.Spatial;
using OblaRo.Extensions;

using WpfDrawingContext = System.Windows.Media.DrawingContext;
using WpfSize = System.Windows.Size;
using WpfTransform = System.Windows.Media.Transform;
using OblaRo.Controls;


namespace OblaRo.Windows.Controls
{
	/// <summary>
	///   Defines a component that renders an <see cref="ICanvasList" />.
	/// </summary>
	/// <remarks>
	///   The height and width of the rendering layer are dynamically determined from the renderer.
	/// </remarks>
	public partial class CanvasContainerVisual : CanvasVisual
	{
		/// <summary>
		///   Initializes a new instance of the <see cref="CanvasContainerVisual" /> class.
		/// </summary>
		/// <param name="canvasContext">
		///   The current/default <see cref="ICanvasContext" />.
		/// </param>
		/// <exception cref="ArgumentNullException">
		///   <paramref name="canvasContext" /> is <c>null</c>.
		/// </exception>
		public CanvasContainerVisual(ICanvasContext canvasContext)
			: base(canvasContext)
		{
			// Rendering does not fill the cache; content is cached only when refreshed explicitly.
			CacheContext           = new CacheContext<CanvasVisual>();
			CacheContext.CacheOnRender = false;
		}

		private ICanvasList _canvasList;

		/// <summary>
		///   Performs actions necessary when a new canvas list is bound.
		/// </summary>
		/// <param name="list">
		///   The new list to observe.
		/// </param>
		protected virtual void BindCanvasList(ICanvasList list)
		{
			list.ItemsChanged += HandleListItemsChanged;

			CanvasContext.SizeChanged += HandleSizeChanged;

			OnRendererChanged();
		}

		/// <summary>
		///   Performs actions necessary when an existing canvas list is unbound.
		/// </summary>
		/// <param name="list">
		///   The list to stop observing.
		/// </param>
		protected virtual void UnbindCanvasList(ICanvasList list)
		{
			// Mirrors BindCanvasList so that each bind adds exactly one subscription on the shared
			// context and each unbind removes it.
			CanvasContext.SizeChanged -= HandleSizeChanged;

			list.ItemsChanged -= HandleListItemsChanged;
		}

		/// <inheritdoc />
		protected override void OnAttached()
		{
			base.OnAttached();

			// HACK: Screen app opens as fullscreen and then collapses to maximized normal window
			//       This isn't needed if we just render just once on attached and use the correct size
			RefreshContent(true);
		}

		/// <inheritdoc />
		protected override void OnDetached()
		{
			base.OnDetached();

			// HACK: Screen app opens as fullscreen and then collapses to maximized normal window
			//       This isn't needed if we just render just once on attached and use the correct size
			RefreshContent(true);
		}

		/// <summary>
		///   Handles any actions necessary when the renderer for the list has changed.
		/// </summary>
		protected void OnRendererChanged()
		{
			InvalidateRender(true, true);
		}

		/// <summary>
		///   Handles any actions necessary when the list items changed.
		/// </summary>
		/// <param name="added">
		///   The new items.
		/// </param>
		/// <param name="removed">
		///   The old items.
		/// </param>
		protected virtual void OnItemsChanged(IReadOnlyArray<CanvasDrawing> added, IReadOnlyArray<CanvasDrawing> removed)
		{
			// An empty change set is ignored so no render is invalidated for nothing.
			if ((added.Count == 0) && (removed.Count == 0))
				return;

			var newCount = (removed.Count + added.Count);

			Guard.IsBetween(0, int.MaxValue, newCount, nameof(newCount));
			Guard.DoesNotContainNull(added, nameof(added));
			Guard.DoesNotContainNull(removed, nameof(removed));

			// An item already shown by a child is skipped, so a duplicate add never creates a
			// second visual for the same canvas.
			foreach (var item in added)
			{
				var existingChild = Children.OfType<CanvasDrawingVisual>().FirstOrDefault(c => c.Item == item);

				if (existingChild == null)
				{
					Children.Add(new CanvasDrawingVisual(item, CanvasContext));
				}
			}

			// Removals run after additions; an item present in both sets keeps its child visual.
			foreach (var item in removed)
			{
				var existingChild = Children.OfType<CanvasDrawingVisual>().FirstOrDefault(c => c.Item == item);

				if (existingChild != null && !added.Contains(item))
				{
					Children.Remove(existingChild);
				}
			}

			InvalidateRender(true, true);
		}


		private void HandleSizeChanged(object sender, ValueChangeEventArgs<Size> e)
		{
			RefreshSize();
		}

		private void HandleListItemsChanged(object sender, CollectionChangeEventArgs<Canvas> e)
		{
			// This runs from the list's event; catching here keeps a failed update from reaching
			// whoever raised the change.
			try
			{
				OnItemsChanged(e.Added, e.Removed);
			}
			catch (Exception ex)
			{
				OblaRo.Log.Handle(ex, LogAspect.Rendering);
			}
		}

		private void HandleListPresentationRendererChanged(object sender, ChangeEventArgs<object> e)
		{
			OnRendererChanged();
		}

		/// <summary>
		///   Gets or sets the current size of the rendered canvas.
		/// </summary>
		/// <value>
		///   The size of the canvas context, as height/width.
		/// </value>
		protected Size Size { get; set; }

		/// <summary>
		///   Gets the active displayed <see cref="Views.CanvasVisual" />.
		/// </summary>
		/// <value>
		///   The instance of <see cref="Views.CanvasVisual" /> that represents the current
		///   <see cref="Views.CanvasVisual.Content" />. <c>null</c> if no visual is active.
		/// </value>
		public CanvasDrawingVisual ActiveCanvasVisual
		{
			get
			{
				var activeCanvas = CanvasList?.ActiveCanvas;

				if (activeCanvas == null)
					return null;

				// Null when the active canvas has no child visual yet, for example before its
				// items-changed event has been handled.
				return Children.OfType<CanvasDrawingVisual>().FirstOrDefault(c => c.Item == activeCanvas);
			}
		}

		/// <summary>
		///   Gets or sets the canvas list represented by the current instance.
		/// </summary>
		/// <value>
		///   An instance of a class that inherits <see cref="ICanvasList" />.
		/// </value>
		public ICanvasList CanvasList
		{
			get { return _canvasList; }
			set
			{
				ICanvasList oldValue = null;

				// Returns false when the value is unchanged, so re-assigning the same list neither
				// rebinds its handlers nor refreshes content.
				if (!PropertyHelper.Set(ref _canvasList, value, out oldValue))
					return;

				// Unbinding before binding keeps handlers from piling up; without it, the old list
				// would keep driving this visual after replacement.
				if (oldValue != null)
					UnbindCanvasList(oldValue);

				if (value != null)
					BindCanvasList(value);

				RefreshContent(true);
			}
		}

		/// <summary>
		///    Gets or sets a transform on this renderer.
		/// </summary>
		/// <value>
		///   A <see cref="WpfTransform" /> containing information about any translations, rotations,
		///   or skew on this rendering layer.
		/// </value>
		public WpfTransform Transform
		{
			get { return VisualTransform; }
			set { VisualTransform = value; }
		}

		/// <summary>
		///   Gets or sets a value indicating whether this instance is attached.
		/// </summary>
		/// <value>
		///   <c>true</c> if this instance is attached; otherwise, <c>false</c>.
		/// </value>
		public new bool IsAttached
		{
			get { return base.IsAttached; }
			set
			{
				// Setting the same value is a no-op, so the attach and detach hooks never run
				// twice in a row.
				if (value == IsAttached)
					return;

				if (value)
					OnAttaching();
				else
					OnDetaching();

				// The base flag changes between the two hooks: OnAttaching and OnDetaching see the
				// old state, OnAttached and OnDetached see the new one.
				base.IsAttached = value;

				if (value)
					OnAttached();
				else
					OnDetached();
			}
		}

		/// <summary>
		///   Shows the list's canvases at the context's current size: a visual for each canvas the
		///   list holds and none for one it no longer holds, then the whole content renders again.
		/// </summary>
		/// <param name="invalidateCache">
		///   <c>true</c> to drop the cached image first, so the render is not drawn from it.
		/// </param>
		public void RefreshContent(bool invalidateCache)
		{
			RefreshSize();

			var canvases = CanvasList?.ReadOnly ?? ReadOnlyArray<Canvas>.Empty;
			var shown = Children.OfType<CanvasDrawingVisual>().Select(c => c.Item).ToReadOnly();

			OnItemsChanged(
				canvases.Where(c => !shown.Contains(c)).ToReadOnly<CanvasDrawing>(),
				shown.Where(c => !canvases.Contains(c)).ToReadOnly());

			if (invalidateCache)
				CacheContext?.InvalidateCache(false);

			InvalidateRender(true, true);
		}

		private void RefreshSize()
		{
			// A zero width or height is treated as not yet laid out and leaves the stored size
			// unchanged.
			var newSize = CanvasContext.Size;

			// If the new size has invalid width/height, skip.
			if (newSize.Width.IsEquivalent(0) || newSize.Height.IsEquivalent(0))
				return;

			// Otherwise, if the new size is different than last, update
			if (newSize.IsEquivalent(Size, Tolerance.Offset(0.5f)))
				return;

			// Reached only when the new size differs from the stored one by more than the 0.5
			// tolerance, so a change from 800 to 800.3 is ignored.
			Size = newSize;
		}
	}
}
