/*
 * Renders one CanvasDrawing on a WPF canvas as stacked layers: a Skia-backed background under the
 * child visuals, clipped together, then a foreground for a stroke drawn over children, then an
 * overlay. While attached it listens to the item's change events, keeps one child visual per child
 * drawing and one renderer per supported effect, and turns each change into render invalidations.
 * RenderOverride rebuilds the layers from the platform drawing and records the hit drawing that
 * GetVisualAt later tests against. Blended items drawn into a page's background repaint only the
 * region of that background they moved across.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Media;
using OblaRo.Collections;
using OblaRo.Drawing;
using OblaRo.Drawing.Effects;
using OblaRo.Drawing.Annotations;
using OblaRo.Extensions;
using OblaRo.Media;
using OblaRo.Spatial;
using Colors = OblaRo.Graphics.Colors;
using Color = OblaRo.Drawing.Color;
using Extent = OblaRo.Spatial.Extent;
using Point = OblaRo.Spatial.Point;
using Rectangle = OblaRo.Spatial.Rectangle;
using Size = OblaRo.Spatial.Size;
using PlatformColor = System.Windows.Media.Color;
using PlatformSize = System.Windows.Size;
using OblaRo.Windows.Controls;
using OblaRo.Windows.Extensions;
using OblaRo.Services;
using ImageDrawing = OblaRo.Drawing.ImageDrawing;

namespace OblaRo.Controls
{
	public partial class CanvasDrawingVisual : ItemVisual<CanvasDrawing>
	{
		private IDisposable _itemChangeObserver;
		private IDisposable _transformToParentChangeObserver;
		/// <summary>
		/// Media resolution last seen by HandleMediaChanged, so the background cache is dropped
		/// only when the resolution really differs.
		/// </summary>
		private SizeI _lastMediaSize;
		/// <summary>
		/// With the next four fields, the state InvalidateSkiaRender last pushed into the target
		/// background; a change in any of them beyond the tolerance triggers a repaint, and
		/// resetting the bounds to default forces one.
		/// </summary>
		private Extent _lastBlendedBounds;
		private BlendMode _lastBlendedMode;
		private Color _lastBlendedColor;
		private bool _lastBlendedVisibility;
		private Segment _lastBlendedEnds;

		public CanvasDrawingVisual(CanvasDrawing item, ICanvasContext canvasContext)
			: base(item, canvasContext)
		{
			// Type name plus item Id, e.g. "ImageDrawing #7", for diagnostics.
			Name = item.GetType().Name + " #" + item.Id;

			AllContent = new ContainerVisual();
			ChildContent = new ContainerVisual();
			Foreground = new OwnedDrawingVisual(this);
			Background = new SkiaDrawingVisual(this);
			OverlayContent = new ContainerVisual();

			// Background goes beneath the child visuals inside AllContent, so the clip set on
			// AllContent in RenderOverride cuts both the item's own drawing and its children.
			AllContent.Children.Add(Background);
			AllContent.Children.Add(ChildContent);

			// Draw order within ContentRoot is AllContent, then Foreground, then OverlayContent,
			// which places a stroke overlay above every child.
			ContentRoot.Children.Add(AllContent);
			ContentRoot.Children.Add(Foreground);
			ContentRoot.Children.Add(OverlayContent);

			// Children are kept sorted by z-index, then Id; AttachVisual mirrors this order into
			// ChildContent.
			Children.Sorter = ChildComparer;
		}

		#region Fields

		/// <summary>
		/// One renderer per attached effect; GetRenderer guards that no effect has two.
		/// </summary>
		private readonly IndexedList<EffectRenderer> EffectRenderers = new IndexedList<EffectRenderer>();

		#endregion

		#region Properties

		/// <summary>
		/// Set only by a RenderOverride that produced a drawing, so hit tests reflect the last
		/// render rather than the item's current state.
		/// </summary>
		private GeometryDrawing HitDrawing { get; set; }

		private CanvasDrawing InteractionItem { get; set; }

		private bool IsMasked => Item.Mask != null;

		/// <summary>
		/// True only for an unblended, stroked item whose StrokedStyle asks for the stroke over
		/// children; RenderOverride then copies the stroke into Foreground.
		/// </summary>
		private bool ItemHasStrokeOverlay
			=> !Item.IsBlended() && Item.HasStroke() && (Item.Style as StrokedStyle)?.DrawStrokeOverChildren == true;

		protected override bool CanRender => !(Item is CalloutAnnotation) && base.CanRender;

		/// <summary>
		/// Visible only when the item and every CanvasDrawing ancestor are visible.
		/// </summary>
		public bool IsItemVisible => Item.IsVisible && Item.FindAncestors<CanvasDrawing>(d => !d.IsVisible).Count == 0;

		public ContainerVisual AllContent { get; }

		public ContainerVisual ChildContent { get; }

		public OwnedDrawingVisual Foreground { get; }

		public SkiaDrawingVisual Background { get; }

		public ContainerVisual OverlayContent { get; }

		#endregion

		#region Events

#pragma warning disable IDE1006 // Naming Styles
		/// <summary>
		/// Shape and children changes both re-render this visual and refresh any blended copy of
		/// the item in a page background.
		/// </summary>
		private void Item_ChildrenChanged(System.Reactive.EventPattern<EventArgs> e)
		{
			InvalidateRender(false, true);
			InvalidateSkiaRender();
		}

		private void Item_ShapeChanged(System.Reactive.EventPattern<EventArgs> e)
		{
			InvalidateRender(false, true);
			InvalidateSkiaRender();
		}

		/// <summary>
		/// Waits 100 ms, then, if still attached, drops the background cache and re-renders
		/// everything on the dispatcher thread; faults in the dispatched work go to HandleFaulted.
		/// </summary>
		private async System.Threading.Tasks.Task Background_SourceImageLoaded()
		{
			await System.Threading.Tasks.Task.Delay(100);
			if (IsAttached)
			{
				Dispatcher.InvokeAsync(() =>
				{
					Background.InvalidateCache();
					Background.InvalidateRender(true);
					InvalidateSkiaRender();
					InvalidateRender(true, true);
				}).HandleFaulted();
			}
		}
#pragma warning restore IDE1006 // Naming Styles

		private void HandleItemInteractionEnd(object sender, EventArgs e)
		{
		}

		private void HandleItemInteractionBegin(object sender, EventArgs e)
		{
		}

		private void HandleInteractingItemShapeChanged(object sender, EventArgs e)
		{
		}

		private void HandleItemTransformChanged(object sender, EventArgs e)
		{
			InvalidateRender(true, true);
		}

		private void HandleItemVisibleChanged(object sender, EventArgs e)
		{
			InvalidateRender(true, true);
		}

		private void HandleItemEffectsChanged(object sender, CollectionChangeEventArgs<Effect> e)
		{
			OnItemEffectsChanged(e.Changes);
		}

		private void HandleMediaChanged(object sender, EventArgs e)
		{
			// Resolution falls back to its default when the fill is not a MediaBrush.
			var resolution = ((Item.GetFill() as MediaBrush)?.MediaResolution).GetValueOrDefault();

			if (!resolution.IsEquivalent(_lastMediaSize))
			{
				_lastMediaSize = resolution;

				Background.InvalidateCache();
				Background.InvalidateRender();
			}

			// Runs on every media change, whether or not the cache was dropped.
			InvalidateRender(false, true);
		}

		private void HandleItemOpacityChanged(object sender, EventArgs e)
		{
			Opacity = Item.Style.Opacity;
			// Resetting the remembered bounds makes the next InvalidateSkiaRender see them as
			// changed, so the new opacity reaches the shared background.
			_lastBlendedBounds = default;
			InvalidateRender(false, true);
			InvalidateSkiaRender();
		}

		private void HandleItemZIndexChanged(object sender, EventArgs e)
		{
			// Z-index feeds ChildComparer, so the parent's order must be rebuilt.
			Parent?.Children.Sort(ChildComparer);
		}

		private void HandleItemChanged(object sender, EventArgs e)
		{
			InvalidateRender(false, true);
			InvalidateSkiaRender();
		}

		/// <summary>
		/// Repaints a blended item's pixels in the background of the page it belongs to, because
		/// such items are not drawn by their own Background layer.
		/// </summary>
		private void InvalidateSkiaRender()
		{
			var item = this.Item;

			// Only blended items that Skia can render take this path; all others draw through
			// their own layers.
			if (!item.IsBlended() || item.IsSkiaRenderable() == false) return;

			var bounds = item.Bounds;
			var mode = item.Style.BlendMode;
			var color = item.Style.PredominantColor ?? Colors.Transparent;
            var visible = item.IsVisible;
			// Shape ends are the first and last points, so a shape needs at least one point here;
			// First throws on an empty sequence.
			var ends = new Segment(item.Shape.Points.First(), item.Shape.Points.Last());

			// Moves of up to 0.25 units are treated as no change, which avoids repaints for tiny
			// jitter.
			var boundsChanged = !_lastBlendedBounds.IsEquivalent(bounds, Tolerance.Offset(0.25f));
			var endsChanged = !ends.IsEquivalent(_lastBlendedEnds, Tolerance.Offset(0.25f));

			if (!boundsChanged && !endsChanged
				&& _lastBlendedMode == mode
				&& _lastBlendedColor == color
				&& _lastBlendedVisibility == visible)
			{
				return;
			}

			// The old bounds are kept to work out which part of the background to repaint.
			var oldBounds = _lastBlendedBounds;
			_lastBlendedBounds = bounds;
			_lastBlendedMode = mode;
			_lastBlendedColor = color;
			_lastBlendedVisibility = visible;
			_lastBlendedEnds = ends;

			SkiaDrawingVisual target = null;

			// A drawing directly inside an ImageDrawing paints into the parent visual's
			// background.
			if (Item.Parent is ImageDrawing)
			{
				target = (Parent as CanvasDrawingVisual)?.Background;
			}
			else if (Item.Parent is AnnotationDrawing aParent)
			{
				if (aParent.Owner is CalloutAnnotation calloutAnnotation)
				{
					// Inside a callout, a drawing with the same Id on the callout's page receives
					// this shape and nothing is repainted here.
					var pdItem = calloutAnnotation.Parent?.FindChildren<CanvasDrawing>(c => c.Id == Item.Id).FirstOrDefault();

					if (pdItem != null)
					{
						pdItem.Shape = Item.Shape;
						return;
					}

					// Otherwise the target is the background of the page visual whose Id matches
					// the callout's parent, searched under the nearest MediaContainer ancestor;
					// with no parent the Id is 0.
					var pageId = calloutAnnotation.Parent?.Id ?? 0;

					target = this.FindAncestors<CanvasDrawingVisual>(a => a.Item is MediaContainer)
						.FirstOrDefault()?.FindDescendants<CanvasDrawingVisual>(
							d => d.Item is ImageDrawing page && page.Id == pageId).FirstOrDefault()?.Background;
				}
			}

			if (target == null) return;

			// Strip repainting is used only when the cache is still valid, the shape is a
			// rectangle and old and new bounds share at least one exact corner point, as when a
			// corner handle is dragged and the opposite corner stays put.
			var canCacheChanged = item.IsRenderCacheInvalidated;
			var isRectangle = Item.Shape is Rectangle;
			var intersection = Enumerable.Any(oldBounds.Points.Intersect(bounds.Points));

			if (!canCacheChanged && isRectangle && intersection)
			{
				// Each moved edge repaints the strip it swept. Example: Top goes from 10 to 40
				// with Left 0 and Right 100, so y 10 to 40 across x 0 to 100 is invalidated, grown
				// by 3.33 on every side.
				if (oldBounds.Top != bounds.Top)
				{
					var l = Math.Min(oldBounds.Left, bounds.Left);
					var r = Math.Max(oldBounds.Right, bounds.Right);
					var t = Math.Min(oldBounds.Top, bounds.Top);
					var b = Math.Max(oldBounds.Top, bounds.Top);

					var b1 = new Extent(l, t, r - l, b - t).Expand(3.33f);

					target.InvalidateCache(b1);
				}

				// Left edge from 20 to 50: x 20 to 50 is invalidated over the union of both
				// rectangles' heights.
				if (oldBounds.Left != bounds.Left)
				{
					var l = Math.Min(oldBounds.Left, bounds.Left);
					var r = Math.Max(oldBounds.Left, bounds.Left);
					var t = Math.Min(oldBounds.Top, bounds.Top);
					var b = Math.Max(oldBounds.Bottom, bounds.Bottom);

					var b1 = new Extent(l, t, r - l, b - t).Expand(3.33f);

					target.InvalidateCache(b1);
				}

				// Same sweep for the right edge, spanning the union of both heights.
				if (oldBounds.Right != bounds.Right)
				{
					var l = Math.Min(oldBounds.Right, bounds.Right);
					var r = Math.Max(oldBounds.Right, bounds.Right);
					var t = Math.Min(oldBounds.Top, bounds.Top);
					var b = Math.Max(oldBounds.Bottom, bounds.Bottom);

					var b1 = new Extent(l, t, r - l, b - t).Expand(3.33f);

					target.InvalidateCache(b1);
				}

				// Same sweep for the bottom edge, spanning the union of both widths.
				if (oldBounds.Bottom != bounds.Bottom)
				{
					var l = Math.Min(oldBounds.Left, bounds.Left);
					var r = Math.Max(oldBounds.Right, bounds.Right);
					var t = Math.Min(oldBounds.Bottom, bounds.Bottom);
					var b = Math.Max(oldBounds.Bottom, bounds.Bottom);

					var b1 = new Extent(l, t, r - l, b - t).Expand(3.33f);

					target.InvalidateCache(b1);
				}
			}
			else
			{
				// Old bounds are empty on the first call and after an opacity change; otherwise
				// the union of old and new is repainted, so the old pixels are erased too.
				if (!oldBounds.IsEmpty)
				{
					bounds = bounds.Expand(oldBounds);
				}

				// A zero-size area is not invalidated, though the target still re-renders below.
				if (!bounds.Size.IsEquivalentToZero())
				{
					bounds = bounds.Expand(3.33f);

					target.InvalidateCache(bounds);
				}
			}

			// The target always re-renders, then the cache flag is cleared so the next move can
			// use strips again.
			target.InvalidateRender(true);
			target.Render();

			item.IsRenderCacheInvalidated = false;
		}

		private void HandleItemCanvasChanged(object sender, EventArgs e)
		{
			RenderEffects();
		}

		private void HandleItemStyleChanged(object sender, EventArgs e)
		{
			InvalidateRender(false, true);
		}

		private void HandleItemBlendModeChanged(object sender, EventArgs e)
		{
			RenderEffects();
		}

		private void HandleItemChildCollectionChanged(object sender, CollectionChangeEventArgs<CanvasDrawing> e)
		{
			// Exceptions are logged and not rethrown to the event source.
			try
			{
				if (OnItemsChanged(e.Added, e.Removed) == true)
				{
					InvalidateRender(true, true);

					// Removing a blended child from a Skia image leaves its pixels in the
					// background, so the background is repainted.
					if (Enumerable.Any(e.Removed, a => a.IsBlended() && Item.IsSkiaImage()))
					{
						Background?.InvalidateRender(true);
						Background?.Render();
					}
				}
			}
			catch (Exception ex)
				{ OblaRo.Log.Handle(ex); }
		}

		#endregion

		#region Methods

		public override string ToString()
		{
			var apdString = string.Empty;

			if (Item is ImageDrawing imageDrawing)
			{
				// Prefixes the media barcode with ID for an image or MP for a pane's active media.
				apdString = $"ID:{imageDrawing?.RecordSet.MediaRecord?.Barcode}";
			}
			else if (Item is MediaPane mediaPane)
			{
				apdString = $"MP:{mediaPane.ActiveMedia?.RecordSet.MediaRecord?.Barcode}";
			}

			return this.ToDiagnostic(apdString, Item);
		}

		/// <summary>
		/// Returns the visual located at the specified extent according to canvas render order.
		/// </summary>
		/// <typeparam name="TVisual">The type of the visual object desired.</typeparam>
		/// <param name="extent">The extent to examine.</param>
		/// <param name="predicate">Optional predicate delegate to determine whether to return a visual if located.</param>
		/// <returns>A visual object of the requested type, or null if not found.</returns>
		public override TVisual GetVisualAt<TVisual>(Extent extent,
			Func<TVisual, bool> predicate = null)
		{
			// Annotations that ignore interaction hide their whole subtree from hit testing.
			if (Item is AnnotationDrawing ad && ad.IsInteractionIgnored)
				return default;

			Geometry geometry = null;
			Pen pen = null;
			var hitPart = HittablePart.None;

			// A masked item is tested against its mask first; a miss outside the mask skips its
			// children as well.
			if (IsMasked)
			{
				geometry = GetHitGeometry(out hitPart, out pen);

				if (!geometry.IsHit(pen, extent, hitPart)) return default;
			}

			// Children are sorted lowest z first, so reversing visits the topmost first; the
			// extent is carried into each item child's own coordinates through the inverse of its
			// transform to the parent.
			foreach (var child in Children.Reverse())
			{
				var childExtent = extent;

				if (child is ItemVisual<CanvasDrawing> itemChild)
				{
					childExtent = extent.Transform(itemChild.Item.Transforms.ToParent.Inverse);
				}

				var childVisual = child.GetVisualAt(childExtent, predicate);

				if (childVisual != default) return childVisual;
			}

			// No child was hit; this visual answers only if it is of the requested type, has
			// non-empty hit geometry with a part to hit, and passes the predicate.
			if (this is not TVisual item) return default;

			// Reuses the geometry already fetched for the mask test.
			if (geometry == null) geometry = GetHitGeometry(out hitPart, out pen);

			if (!(geometry != null && 
			      !geometry.IsEmpty() &&
			      (predicate?.Invoke(item) ?? true) &&
			      hitPart != HittablePart.None)) return default;

			if (!geometry.IsHit(pen, extent, hitPart)) return default;

			return item;
		}

		/// <summary>
		/// Removes from the item all effects currently attached.
		/// </summary>
		protected void ClearEffects() =>
			RemoveEffects(EffectRenderers.Select(r => r.Effect).ToReadOnly());

		/// <summary>
		/// Adds the specified effects to the item if not already attached.
		/// </summary>
		/// <param name="effects">One or more effects to add.</param>
		protected void AddEffects(IReadOnlyArray<Effect> effects)
		{
			// Duplicates are skipped, renderers are built only for effects without one, and
			// unsupported effect types get none.
			if (effects.Count == 0) return;

			var added = new List<EffectRenderer>();

			foreach (var effect in effects.Distinct())
			{
				var renderer = GetRenderer(effect);

				if (renderer == null)
				{
					renderer = CreateRenderer(effect);

					if (renderer != null) added.Add(renderer);
				}
			}

			// New renderers are added to the list and attached under its lock.
			using (TimedLocker.Lock(EffectRenderers.SyncRoot, false))
			{
				EffectRenderers.AddRange(added.AsReadOnlyArray());

				foreach (var renderer in added) renderer.Attach();
			}
		}

		/// <summary>
		/// Removes the specified effects from the item if attached.
		/// </summary>
		/// <param name="effects">One or more effects to remove.</param>
		protected void RemoveEffects(IReadOnlyArray<Effect> effects)
		{
			if (effects.Count == 0) return;

			// A renderer is detached only if it was actually removed from the list.
			foreach (var effect in effects.Distinct())
			{
				var renderer = GetRenderer(effect);

				if (renderer != null && EffectRenderers.Remove(renderer))
					renderer.Detach();
			}
		}

		protected override bool AttachVisual(CanvasVisual visual)
		{
			// Get our mirrored visual collection in the output, where the item visual
			// is to be placed.
			var mirroredCollection = ChildContent.Children;

			// Ensure that if the child is already attached to one of our children, that
			// it is removed first.
			
			if (mirroredCollection.Contains(visual))
				mirroredCollection.Remove(visual);

			// Get the reference children.
			var refChildren = Children.ReadOnly;

			// Get the index of the child in the reference children.
			var refIndex = refChildren.IndexOf(visual);

			// Get the index of the child in the mirrored children.
			var mirZIndex = mirroredCollection.IndexOf(visual);

			// Iterate backwards through the reference children.
			for (var i = refIndex; i > 0; i--)
			{
				// Get the child with this iteration index.
				var child = refChildren[i - 1];

				// Find the corresponding child in the visuals
				var visZIndex = mirroredCollection.IndexOf(child);

				// Child has not been attached, try next.
				if (visZIndex < 0) continue;

				// If the actual index is already one more than the refIndex, bail.
				if (mirZIndex == visZIndex + 1) return false;

				// Insert the child after the actual index.
				mirroredCollection.Insert(visZIndex + 1, visual);

				return true;
			}

			// No earlier sibling is in ChildContent yet, so the visual goes before the first
			// CanvasDrawingVisual: after any other visuals but below all item visuals.
			var index = 0;

			while (mirroredCollection.Count > index &&
			       !(mirroredCollection[index] is CanvasDrawingVisual)) index++;

			if (mirZIndex == index) return false;
			
			mirroredCollection.Insert(index, visual);
			return true;
		}

		protected override bool DetachVisual(CanvasVisual visual)
		{
			var mirroredCollection = ChildContent.Children;
			// Returns false when the visual is not in ChildContent.
			if (!mirroredCollection.Contains(visual)) return false;
			mirroredCollection.Remove(visual);
			return true;
		}

		protected override bool RenderOverride()
		{
			// Both layers are cleared first, so any early return leaves no stale content.
			Background.Clear();
			Foreground.Clear();

			// Failed media counts as handled: the state is Failed but true is returned.
			if (Item.HasFailedMedia())
			{
				Item.RenderState = RenderState.Failed;

				this.Log("Can't render; media has failed.", LogAspect.Render);

				return true;
			}

			// The item's transform to its parent moves the whole stack of layers.
			ContentRoot.Transform = MediaProvider.GetPlatformTransform(Item.Transforms.ToParent, CanvasContext);

			// Enter loop to update child content.
			foreach (var child in Children)
			{
				// Update the child visual.
				child.Render();
			}

			// Handle case where item was hidden.
			if (!IsItemVisible)
			{
				// Hidden layers are still rendered so that their last content is removed.
				Background.IsVisible = false;
				Foreground.IsVisible = false;

				Background.Render();
				Foreground.Render();

				RenderEffects();

				Item.RenderState = RenderState.Hidden;

				return true;
			}

			// Render the geometry and the clip.
			var drawing = GetRenderDrawing(out var clip, out var hit);

			// If no geometry; bail. Item may be outside view.
			if (drawing == null)
			{
				Background.IsVisible = false;
				Foreground.IsVisible = false;

				Background.Render();
				Foreground.Render();

				RenderEffects();

				this.Log("Can't render; no drawing", LogAspect.Render);

				Item.RenderState = RenderState.Failed;

				return false;
			}

			HitDrawing = hit;

			#region Clipping

			// The mask clips the background and all children, but not the foreground or overlay.
			AllContent.Clip = clip;

			#endregion

			#region Drawing

			Background.IsVisible = true;

			Background.Background = null;
			Background.SourceDrawing = drawing;

			// The overlay copy keeps the pen, and keeps the brush only when there is no pen, so a
			// stroked item repeats just its outline above the children.
			if (ItemHasStrokeOverlay && drawing is GeometryDrawing gd)
			{
				var sd = new GeometryDrawing(gd.Pen == null ? gd.Brush : null, gd.Pen, gd.Geometry);

				if (sd.CanFreeze) sd.Freeze();

				Foreground.Background = null;
				Foreground.SourceDrawing = sd;

				Foreground.IsVisible = true;
			}

			#endregion

			Background.Render();
			Foreground.Render();

			RenderEffects();

			Item.RenderState = RenderState.Optimal;

			return true;
		}

		protected bool RenderEffects()
		{
			// Always returns true; each renderer refreshes from the item's current render.
			foreach (var renderer in EffectRenderers)
			{
				renderer.Update();
			}

			return true;
		}

		/// <summary>
		/// Gets the <see cref="Drawing"/> instance to render to the output visual.
		/// </summary>
		/// <param name="clip">Clip to apply to the output visual.</param>
		/// <param name="hit">Geometry to use for hit detection.</param>
		/// <returns>A drawing instance to render.</returns>
		protected virtual System.Windows.Media.Drawing GetRenderDrawing(out Geometry clip, out GeometryDrawing hit)
		{
			// Both out values stay null whenever null is returned.
			clip = null;
			hit = null;

			if (Item.HasFailedMedia() || !Item.IsVisible) return null;

			var platformDrawing = MediaProvider.GetPlatformDrawing(Item, CanvasContext);
			if (platformDrawing == null) return null;

			var gd = platformDrawing as GeometryDrawing;
			var geometry = gd?.Geometry;

			if (Item.Mask != null) clip = MediaProvider.GetPlatformShape(Item.Mask, Item, CanvasContext);

			clip?.Freeze();

			// A mask replaces the item's geometry as the hit area.
			var renderGeometry = clip ?? geometry;
			var renderPen = gd?.Pen;

			// Text hits on its box: an empty boundary is first fitted to the measured text, and
			// empty text yields no drawing. The pen is dropped, so the whole area hits, not just
			// the outline.
			if (Item.Shape is TextBoundary textBoundary)
			{
				var metrics = textBoundary.GetTextMetrics(this);

				if (textBoundary.Bounds.IsEmpty)
				{
					if (metrics.Bounds.IsEmpty) return null;

					textBoundary.FitWithinBounds(metrics.Bounds);
				}

				renderGeometry = new RectangleGeometry(textBoundary.Bounds.ToRect());
				renderPen = null;
			}

			// A drawing that is not a GeometryDrawing hits on its bounding rectangle.
			if (gd == null)
			{
				renderGeometry = new RectangleGeometry(platformDrawing.Bounds);
				renderPen = null;
			}

			if (renderGeometry != null)
			{
				// Pen and geometry are cloned and frozen so the hit drawing stays apart from the
				// rendered one.
				hit = new GeometryDrawing(null, renderPen?.Clone(), renderGeometry?.Clone());
				hit.Freeze();
			}

			return platformDrawing;
		}

		protected Geometry GetHitGeometry(out HittablePart hitPart, out Pen pen)
		{
			// Arrows hit on outline and markup; other shapes use the item's hit mode, and a mask
			// overrides both.
			hitPart = Item.Shape is Arrow ? HittablePart.Outline | HittablePart.Markup : Item.HitMode;
			pen = null;

			// Returns null for failed media, empty bounds, or when no render has set a hit
			// drawing.
			if (Item.HasFailedMedia() || Item.Bounds.IsEmpty) return null;

			var drawing = HitDrawing;

			var geometry = drawing?.Geometry;

			pen = drawing?.Pen;

			if (geometry == null) return null;

			if (IsMasked) hitPart = HittablePart.Mask;

			return geometry;
		}

		protected override void OnRenderInvalidated()
		{
			try
			{
				base.OnRenderInvalidated();
			}
			finally
			{
				// In finally, so the layers are invalidated even if the base call throws.
				Foreground.InvalidateRender();
				Background.InvalidateRender();
			}
		}

		/// <summary>
		/// Follows the item the way <see cref="OnDetaching"/> and <see cref="OnDetached"/> stop
		/// following it: its changes, its children (a visual each) and its effects (a renderer
		/// each).
		/// </summary>
		protected override void OnAttached()
		{
			base.OnAttached();

			// Shape and transform changes arrive through Rx subscriptions, disposed in
			// OnDetaching; the other events use plain handlers removed there.
			_itemChangeObserver = Observable
				.FromEventPattern<EventHandler, EventArgs>(h => Item.ShapeChanged += h, h => Item.ShapeChanged -= h)
				.Subscribe(Item_ShapeChanged);

			_transformToParentChangeObserver = Observable
				.FromEventPattern<EventHandler, EventArgs>(h => Item.Transforms.TransformToParentChanged += h, h => Item.Transforms.TransformToParentChanged -= h)
				.Subscribe(e => HandleItemTransformChanged(e.Sender, e.EventArgs));

			Item.VisibleChanged += HandleItemVisibleChanged;
			Item.ZIndexChanged += HandleItemZIndexChanged;
			Item.OpacityChanged += HandleItemOpacityChanged;
			Item.BlendModeChanged += HandleItemBlendModeChanged;
			Item.CanvasChanged += HandleItemCanvasChanged;

			Item.Style.Changed += HandleItemStyleChanged;
			Item.Effects.ItemsChanged += HandleItemEffectsChanged;
			Item.ChildCollectionChanged += HandleItemChildCollectionChanged;
			Item.ChildrenTransitionBegin += HandleItemsTransitionBegin;

			BindMedia();

			Foreground.OnAttached();
			Background.OnAttached();

			Opacity = Item.Style.Opacity;

			// Existing children are treated as all added, creating their visuals.
			OnItemsChanged(((IParent<CanvasDrawing>)Item).Children, ReadOnlyArray<CanvasDrawing>.Empty);
			AddEffects(Item.Effects.ReadOnly);
		}

		/// <summary>
		/// The item's children change with a transition: the incoming child gets a new visual and
		/// the outgoing one's visual (or an empty stand-in when it has none) goes once the
		/// transition ends.
		/// </summary>
		private void HandleItemsTransitionBegin(object sender, TransitionEventArgs e)
		{
			if (!IsAttached)
				return;

			// Both visuals are built on the dispatcher thread; faults in either the dispatch or
			// the transition go to HandleFaulted.
			Dispatcher.InvokeAsync(() =>
			{
				var fromVisual = (CanvasVisual)this.FindFirstChild(e.From) ?? new ItemVisual<CanvasDrawing>(new CanvasDrawing<FilledStyle>(), CanvasContext);
				var toVisual = new CanvasDrawingVisual(e.To ?? new CanvasDrawing<FilledStyle>(), CanvasContext);

				BeginContentTransition(fromVisual, toVisual, e).HandleFaulted();
			}).Task.HandleFaulted();
		}

		protected override void OnDetaching()
		{
			// Unsubscribes every handler added in OnAttached.
			base.OnDetaching();

			_itemChangeObserver?.Dispose();
			_itemChangeObserver = null;

			_transformToParentChangeObserver?.Dispose();
			_transformToParentChangeObserver = null;

			Item.VisibleChanged -= HandleItemVisibleChanged;
			Item.ZIndexChanged -= HandleItemZIndexChanged;
			Item.OpacityChanged -= HandleItemOpacityChanged;
			Item.BlendModeChanged -= HandleItemBlendModeChanged;
			Item.CanvasChanged -= HandleItemCanvasChanged;

			Item.Style.Changed -= HandleItemStyleChanged;
			Item.Effects.ItemsChanged -= HandleItemEffectsChanged;
			Item.ChildCollectionChanged -= HandleItemChildCollectionChanged;
			Item.ChildrenTransitionBegin -= HandleItemsTransitionBegin;

			UnbindMedia();

			Foreground.OnDetached();
			Background.OnDetached();
		}

		protected override void OnDetached()
		{
			base.OnDetached();
			// Children and effect renderers are dropped only after detaching completes.
			Children.Clear();
			ClearEffects();
		}

		protected virtual bool OnItemsChanged(IReadOnlyArray<CanvasDrawing> added,
			IReadOnlyArray<CanvasDrawing> removed)
		{
			// Returns false when nothing changed, so callers skip invalidation.
			if (added.Count == 0 && removed.Count == 0) return false;

			var newCount = removed.Count + added.Count;

			Guard.IsBetween(0, int.MaxValue, newCount, nameof(newCount));
			Guard.DoesNotContainNull(added, nameof(added));
			Guard.DoesNotContainNull(removed, nameof(removed));

			// Rendering is suspended while visuals are added and removed; only children with no
			// visual yet get a new one.
			using (BeginRenderSuspensionScope())
			{
				if (added.Count > 0)
				{
					var items = new List<CanvasVisual>();

					foreach (var child in added)
					{
						var visual = this.FindFirstChild(child);

						if (visual == null)
						{
							visual = new CanvasDrawingVisual(child, CanvasContext);
							items.Add(visual);
						}
					}

					Children.AddRange(items.AsReadOnlyArray());
				}

				if (removed.Count > 0)
				{
					var items = new List<CanvasVisual>();

					foreach (var child in removed)
					{
						var visual = this.FindFirstChild(child);

						if (visual != null) items.Add(visual);
					}

					Children.RemoveRange(items.AsReadOnlyArray());
				}
			}

			return true;
		}

		protected void OnItemEffectsChanged(ICollectionChanges<Effect> changes)
		{
			// Removals run before additions, so an effect in both lists ends up with one renderer.
			RemoveEffects(changes.Removed);
			AddEffects(changes.Added);

			InvalidateRender(false, true);
		}

		private EffectRenderer CreateRenderer(Effect effect)
		{
			// Only blur, drop shadow and overlay effects have renderers.
			switch (effect)
			{
				case BlurEffect blurEffect:
					return new BlurEffectRenderer(blurEffect, this);
				case DropShadowEffect dropShadowEffect:
					return new DropShadowEffectRenderer(dropShadowEffect, this);
				case OverlayEffect overlayEffect:
					return new OverlayEffectRenderer(overlayEffect, this);
			}

			return null;
		}

		private EffectRenderer GetRenderer(Effect effect)
		{
			var renderers = EffectRenderers.ReadOnly.Where(r => r.Effect == effect).ToArray();

			// Throws if two renderers share one effect.
			Guard.IsCountBetween(0, 1, renderers, nameof(renderers));

			return renderers.FirstOrDefault();
		}

		private void BindMedia()
		{
			// Only ImageDrawing items raise media changes.
			if (Item is ImageDrawing imageDrawing) imageDrawing.MediaChanged += HandleMediaChanged;
		}

		private void UnbindMedia()
		{
			if (Item is ImageDrawing imageDrawing) imageDrawing.MediaChanged -= HandleMediaChanged;
		}

		/// <summary>
		/// Compares two <see cref="CanvasVisual"/> objects to determine rendering order.
		/// </summary>
		/// <param name="x">First item to compare.</param>
		/// <param name="y">Second item to compare.</param>
		/// <returns>An integer indicating whether one supersedes another.</returns>
		private static int ChildComparer(CanvasVisual x, CanvasVisual y)
		{
			// Non-item visuals take int.MinValue and sort first; ties fall back to Id, and equal
			// Ids return -1. Example: z 2 against z 1 gives 1, so x draws after y.
			var xZ = (x as ItemVisual<CanvasDrawing>)?.Item.ZIndex ?? int.MinValue;
			var yZ = (y as ItemVisual<CanvasDrawing>)?.Item.ZIndex ?? int.MinValue;

			if (xZ == yZ)
			{
				xZ = (x as ItemVisual<CanvasDrawing>)?.Item.Id ?? int.MinValue;
				yZ = (y as ItemVisual<CanvasDrawing>)?.Item.Id ?? int.MinValue;
			}

			if (xZ == yZ) return -1;

			return Comparer<int>.Default.Compare(xZ, yZ);
		}

		#endregion
	}
}
