/*
 * Base overlay control drawn over one canvas item. It keeps a list of parts that is rebuilt on
 * render invalidation through GetIndicatorParts, and each part is built from the target's shape
 * mapped to screen using the Fill and Stroke set by UpdateIndicatorStyle. Render draws the parts
 * in list order, while hit testing and the cursor pick the topmost part within the hit tolerance.
 * OnLoaded attaches handlers for item shape, item transform, settings and view transform changes,
 * sets the style, then invalidates; OnUnloaded detaches the same handlers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using GongSolutions.Wpf.DragDrop.Utilities;
using OblaRo.Collections;
using OblaRo.Drawing;
using OblaRo.Extensions;
using OblaRo.Spatial;
using OblaRo.ViewModels;
using OblaRo.Windows.Media;
using OblaRo.Windows.Services;

using Point = OblaRo.Spatial.Point;
using OblaRo.Controls;
using OblaRo.Devices;

namespace OblaRo.Windows.Controls.Indicators
{
	public abstract class Indicator : ItemViewControl<CanvasDrawing, ItemVisual<CanvasDrawing>>
	{
		#region Constructors

		protected Indicator(ItemVisual<CanvasDrawing> target, ICanvasViewModel canvasViewModel)
			: base(target)
		{
			// Outlines may extend past the control's own bounds and must not be cut off.
			this.ClipToBounds = false;
			this.CanvasViewModel = canvasViewModel;
		}

		#endregion

		#region Methods

		protected abstract void UpdateIndicatorStyle();

		protected IndicatorPart GetContentAtPoint(Point pointAtScreen)
		{
			// The point is grown by the hit tolerance into a rectangle, so a thin stroke can be
			// hit without landing on it exactly.
			var rect = pointAtScreen.Expand(this.CanvasViewModel.CanvasContext.Settings.HitTolerance);
			// Render draws parts in list order, so the last part is on top; searching the reversed
			// list returns the topmost part under the point.
			var part = this.Parts.Reverse().FirstOrDefault(p => p.HitTest(rect));
			return part;
		}

		protected IndicatorPart GetContentAtMouse(System.Windows.Input.MouseEventArgs e)
		{
			return this.GetContentAtPoint(e.GetPosition(this).ToOblaRoPoint());
		}

		/// <summary>
		/// While this indicator holds the mouse, every point hits so a drag keeps its events. While
		/// another element holds it, nothing hits. Otherwise a hit needs a part under the point.
		/// </summary>
		protected override HitTestResult HitTestCore(PointHitTestParameters hitTestParameters)
		{
			var point = hitTestParameters.HitPoint;

			if (this.IsMouseCaptured)
			{
				return new PointHitTestResult(this, point);
			}

			var captured = System.Windows.Input.Mouse.Captured;
			if(captured != null)
			{
				return null;
			}
			
			var part = this.GetContentAtPoint(point.ToOblaRoPoint());
			if(part == null)
			{
				return null;
			}

			return new PointHitTestResult(this, point);
		}

		protected override bool Render(DrawingContext context)
		{
			// Parts without a drawing are skipped.
			var drawings = this.Parts.Select(p => p.Drawing).WhereNotNull();
			foreach(var drawing in drawings)
			{
				context.DrawDrawing(drawing);
			}
			return true;
		}

		/// <summary>
		/// The default is a single stroke part over the whole target geometry, hit under any
		/// condition; the drawing is frozen, so it can no longer be changed once built. A null
		/// drawing still yields a part, which Render then skips.
		/// </summary>
		protected virtual IReadOnlyList<IndicatorPart> GetIndicatorParts(out GeometryDrawing targetDrawing)
		{
			targetDrawing = this.CreateTransformedGeometryDrawing(out var _);
			targetDrawing?.Freeze();
			return new IndicatorStroke(targetDrawing, HitCondition.Any).AsReadOnlyArrayOf();
		}
		
		protected GeometryDrawing CreateTransformedGeometryDrawing(out Shape shape)
		{
			// Returns null, with a null shape, when there is no media provider or no transformed
			// shape.
			var mediaProvider = this.MediaProvider;
			if (mediaProvider == null)
			{
				shape = null;
				return null;
			}

			var tmpDrawing = new CanvasDrawing<FilledStyle>();
			// The temporary drawing is held only while the platform geometry is built from the
			// shape.
			using (var tmpDrawingHandle = tmpDrawing.HoldReference())
			{
				shape = this.CreateTransformedShape(this.Target.Item, out var _);
				if (shape == null)
					return null;

				var geometry = mediaProvider.GetPlatformShape(shape, tmpDrawing, this.CanvasContext);
				return new GeometryDrawing(this.Fill, this.Stroke, geometry);
			}
		}
		
		protected virtual Shape CreateTransformedShape(CanvasDrawing drawing, out ITransformationMatrix shapeToScreen)
		{
			// Without a view model the out transform stays identity and no shape is returned.
			shapeToScreen = TransformationMatrix.Identity;

			var vm = this.CanvasViewModel;
			if (vm == null)
				return null;

			shapeToScreen = drawing.Transforms.ToScreen(vm, false);
			var shape = drawing.Shape;

			switch (shape)
			{
				case Arrow a:
					// we don't want any text or other higher order shapes that would add
					// stuff to the geometry - this is used for compute intersection and naighbor
					// detection, so we just want the geometry itself.
					shape = new Line(a.Head, a.Tail);
					break;
				// Text boundaries reduce to the rectangle of their bounds, for the same reason as
				// arrows.
				case TextBoundary tb:
					shape = new Rectangle(shape.Bounds);
					break;
			}

			return shape.Transform(shapeToScreen);
		}
		
		/// <summary>
		/// Returns false with a null action when there is no container or canvas visual. Otherwise
		/// the container's canvas transform is composed with the inverse of the item's to-canvas
		/// transform, and the mouse event is converted through the result.
		/// </summary>
		protected virtual bool TryGetMouseAtTarget(System.Windows.Input.MouseEventArgs e, out WpfMouseAction action)
		{
			var canvasVisual = this.Container?.Content.GetCanvasVisual();
			action = null;
			if (canvasVisual == null)
			{
				return false;
			}

			var transform = this.Container.GetTransformToCanvas();
			var transformToTargetScreen = transform.Apply(this.Target.Item.Transforms.ToCanvas.Inverse);
			action = e.ToMouseAction(this.Container, transformToTargetScreen);

			return true;
		}

		/// <summary>
		/// Converts clones of the style's brushes into the platform pen and brush. A style that is
		/// not filled, or not stroked, yields null for that brush.
		/// </summary>
		protected void UpdateIndicatorStyle(OblaRo.Drawing.Style style)
		{
			var fillBrush = (style as FilledStyle)?.Fill?.Clone(true);
			var strokeBrush = (style as StrokedStyle)?.Stroke?.Clone(true);

			var mediaProvider = this.MediaProvider;
			var stroke = mediaProvider.GetPlatformStroke(strokeBrush, this.Target.Item, this.CanvasContext);
			var fill = mediaProvider.GetPlatformBrush(fillBrush, this.Target.Item, this.CanvasContext);
			this.Stroke = stroke;
			this.Fill = fill;
		}

		protected override void OnRendering()
		{
			// NO-OP
		}

		protected override void OnDrawingCache()
		{
			// NO-OP
			// Don't invalidate the cache (it is the same as it was last time)
		}

		/// <summary>
		/// While the mouse is captured the cursor is left as it is. The base call sits in finally,
		/// so it runs even if the hit search throws.
		/// </summary>
		protected override void OnMouseMove(System.Windows.Input.MouseEventArgs e)
		{
			try
			{
				if (this.IsMouseCaptured)
				{
					return;
				}

				var partAtMouse = this.GetContentAtMouse(e);
				this.UpdateCursor(partAtMouse);

			}
			finally
			{
				base.OnMouseMove(e);
			}
		}

		/// <summary>
		/// The cursor is forced only when the Select tool is active and the part under the mouse
		/// has a cursor. In every other case, including a null canvas context or no part, it is
		/// cleared.
		/// </summary>
		protected virtual void UpdateCursor(IndicatorPart mouseOver)
		{
			var isCursorTool = this.CanvasContext?.Settings.ToolSettings.Tool == CanvasTool.Select;
			if(isCursorTool)
			{ 
				if (mouseOver?.Cursor != null)
				{
					this.Cursor = mouseOver.Cursor;
					this.ForceCursor = true;
					return;
				}
			}

			this.Cursor = null;
			this.ForceCursor = false;
		}

		protected override void OnMouseLeave(System.Windows.Input.MouseEventArgs e)
		{
			base.OnMouseLeave(e);

			this.Cursor = null;
			this.ForceCursor = false;
		}

		/// <summary>
		/// The base invalidation runs first, and then the parts are rebuilt from the current target
		/// and style; the out drawing is discarded.
		/// </summary>
		protected override void OnRenderInvalidated()
		{
			base.OnRenderInvalidated();

			var parts = this.GetIndicatorParts(out var _);
			this.PartsInternal.SetItems(parts.ToReadOnly());
		}

		/// <summary>
		/// Hook for subclasses; the base does nothing.
		/// </summary>
		protected virtual void OnPresentationSettingsChanged()
		{	
		}

		#endregion

		#region Event Handlers

		private void HandleViewModelTransformChange(object sender, EventArgs e)
		{
			this.InvalidateRender(true);
		}

		/// <summary>
		/// Any property change on the canvas settings, whatever its name, runs the presentation
		/// hook.
		/// </summary>
		private void HandlePresentationSettingsPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			this.OnPresentationSettingsChanged();
		}

		private void HandleItemShapeChanged(object sender, EventArgs e)
		{
			this.InvalidateRender(true);
		}

		private void HandleItemLayoutTransformChanged(object sender, EventArgs e)
		{
			this.InvalidateRender(true);
		}

		#endregion

		#region Events

		/// <summary>
		/// The style is set before the first invalidation, so the first parts are drawn with the
		/// current Fill and Stroke.
		/// </summary>
		protected override void OnLoaded()
		{
			this.Item.ShapeChanged += this.HandleItemShapeChanged;
			this.Item.Transforms.TransformToResolutionChanged += this.HandleItemLayoutTransformChanged;
			this.CanvasContext.Settings.PropertyChanged += this.HandlePresentationSettingsPropertyChanged;
			this.CanvasViewModel.TransformChanged += this.HandleViewModelTransformChange;

			base.OnLoaded();

			this.UpdateIndicatorStyle();

			this.InvalidateRender(true);
		}

		/// <summary>
		/// Detaches exactly the four handlers that OnLoaded attached.
		/// </summary>
		protected override void OnUnloaded()
		{
			this.Item.ShapeChanged -= this.HandleItemShapeChanged;
			this.Item.Transforms.TransformToResolutionChanged -= this.HandleItemLayoutTransformChanged;
			this.CanvasContext.Settings.PropertyChanged -= this.HandlePresentationSettingsPropertyChanged;
			this.CanvasViewModel.TransformChanged -= this.HandleViewModelTransformChange;

			base.OnUnloaded();
		}
		#endregion

		#region Properties

		protected IReadOnlyList<IndicatorPart> Parts => this.PartsInternal.ReadOnly;

		private IndexedList<IndicatorPart> PartsInternal { get; } = new IndexedList<IndicatorPart>();

		protected ICanvasViewModel CanvasViewModel { get; }

		protected IndicatorContainer Container => this.Parent as IndicatorContainer;

		/// <summary>
		/// A missing or invalid target item blocks rendering.
		/// </summary>
		protected override bool CanRender => base.CanRender && (this.Target.Item?.IsValid == true);

		public ItemVisual<CanvasDrawing> Target => this.Owner;

		protected System.Windows.Media.Brush Fill { get; set; }

		protected System.Windows.Media.Pen Stroke { get; set; }
		
		#endregion

		#region Constants

		/// <summary>
		/// Stacking order of the indicator kinds, from resize at 1 up to rubber band at 4.
		/// </summary>
		public const int ZIndex_ResizeIndicator = 1;

		public const int ZIndex_HoverIndicator = 2;

		public const int ZIndex_SelectionIndicator = 3;

		public const int ZIndex_RubberBandIndicator = 4;

		#endregion
	}
}
