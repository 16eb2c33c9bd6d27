/*
 * Lets the user place a new drawing's shape with the mouse, either as a freehand stroke or as a
 * polygon built one click at a time. BeginDrawing or BeginPolygon starts a vertex mouse
 * interaction and sets the matching placing flag. Mouse positions are clamped to the target's
 * layout bounds and fed into the target's FreeformShape: moves append stroke points or drag the
 * polygon's trailing vertex, and mouse ups add polygon vertices. A stroke ends on mouse up. A
 * polygon ends on a double click, a click outside the container, a click near its first or last
 * placed vertex, or at the point limit. Ending dedupes contiguous points and ends the mouse
 * interaction, and OnEndEdit clears both flags.
 */
using System;
using System.Collections.Generic;
using OblaRo.Collections;
using OblaRo.Devices;
using OblaRo.Drawing;
using OblaRo.Extensions;
using OblaRo.Media;
using OblaRo.Services;
using OblaRo.Spatial;
using OblaRo.ViewModels;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Brushes = System.Windows.Media.Brushes;
using Point = OblaRo.Spatial.Point;
using OblaRo.Windows.Controls.Indicators;

namespace OblaRo.Controls.Indicators;

public class PlacementIndicator : ManipulationIndicator {
    public PlacementIndicator(ItemVisual<CanvasDrawing> target, ICanvasViewModel canvasViewModel) : base(target, canvasViewModel) {
    }
    
    /// <summary>
    /// Returns false and changes nothing if a stroke is already being placed or the vertex
    /// interaction cannot start. The flag is set only after the interaction has begun.
    /// </summary>
    public virtual bool BeginDrawing(CancellationToken token = default) {
        if (IsPlacingDrawing || !this.BeginMouseInteraction<VertexInteraction>(token)) {
            return false;
        }

        IsPlacingDrawing = true;
        return true;
    }

    public virtual bool BeginPolygon(CancellationToken token = default) {
        if (IsPlacingPolygon || !this.BeginMouseInteraction<VertexInteraction>(token)) {
            return false;
        }
        
        IsPlacingPolygon = true;
        return true;
    }
    
    /// <summary>
    /// This does not clear IsPlacingDrawing itself; OnMouseUp clears it right after calling this.
    /// </summary>
    public void EndDrawing() {
        DedupeTarget();
        EndMouseInteraction(false);
    }

    public void EndPolygon() {
        var shape = Target.Item.Shape;

        // Remove the last vertex, which is invisible and should only have been following the mouse.
        if (shape is { IsEmpty: false }) {
            // For a null or empty shape the flag is left as is and nothing is removed, but the
            // dedupe and the interaction end still run.
            IsPlacingPolygon = false;

            if (shape is FreeformShape polygon) {
                polygon.RemoveLast();
            }
        }
        
        DedupeTarget();
        EndMouseInteraction(false);
    }

    /// <summary>
    /// The outline stroke is dropped, and exactly one of extent and vertex editing is on:
    /// rectangular targets show their extent box, and other shapes get vertex editing.
    /// </summary>
    protected override void UpdateIndicatorStyle() {
        base.UpdateIndicatorStyle();
        Stroke = null;
        ExtentStroke = new Pen(Brushes.Transparent, 2);
        IsExtentVisible = IsTargetRectangular;
        IsVertexEditingEnabled = !IsTargetRectangular;
    }
    
    /// <summary>
    /// A position outside the item's layout bounds is replaced by its constrained point, keeping
    /// the rest of the mouse action. Empty bounds skip the clamp.
    /// </summary>
    protected override bool TryGetMouseAtTarget(MouseEventArgs e, out WpfMouseAction action) {
        if (!base.TryGetMouseAtTarget(e, out action)) {
            return false;
        }

        Extent bounds = Target.Item.Transforms.LayoutBounds;

        if (bounds.IsEmpty == false) {
            // Constrain the mouse position to the canvas bounds.
            if (!action.Position.IsWithin(bounds)) {
                var constrained = action.Position.Constrain(bounds);
                action = new WpfMouseAction(constrained, action);
            }
        }

        return true;
    }

    /// <summary>
    /// Only the handle for the last point is rebuilt on each call, and earlier handles are reused.
    /// When points outnumber handles, the list is padded with null slots, and nulls are filtered
    /// out on return. For example, with 3 handles and 5 points: lastIndex is 4, slot 2 is nulled, 1
    /// slot is added to make 4, and the new handle is appended at index 4. This returns the handles
    /// for points 0, 1 and 4.
    /// </summary>
    protected override IReadOnlyArray<IndicatorVertexHandle> RefreshVertexHandles(Shape shape) {
        var points = shape.Points;

        if (points.Count == 0 || !HasVertexHandles) {
            return base.RefreshVertexHandles(shape);
        }

        var lastIndex = points.Count - 1;

        if (VertexHandles.Count <= lastIndex) {
            var oldIndex = VertexHandles.Count - 1;

            if (oldIndex > 0) {
                VertexHandles[oldIndex] = null!;
            }

            var deltaCount = lastIndex - VertexHandles.Count;
            VertexHandles.AddRange(new IndicatorVertexHandle[deltaCount]);
        }

        var targetPoint = points.LastOrDefault();
        // Handle coordinates are truncated to integers through ToInt32.
        var handle = CreateVertexHandle(targetPoint.X!.ToInt32(), targetPoint.Y!.ToInt32());
        if (VertexHandles.Count > lastIndex) {
            VertexHandles[lastIndex] = new IndicatorVertexHandle(handle, lastIndex);
        }
        else {
            VertexHandles.Add(new IndicatorVertexHandle(handle, points.Count - 1));
        }

        return VertexHandles.WhereNotNull().ToReadOnly();
    }
    
    /// <summary>
    /// Both placement modes are cleared before the base handles the finished edit, so no placing
    /// flag outlives the edit.
    /// </summary>
    protected override void OnEndEdit(CanvasChange delta) {
        IsPlacingPolygon = false;
        IsPlacingDrawing = false;
        
        base.OnEndEdit(delta);
    }
    
    protected bool IsPlacingDrawing { get; set; }
    protected bool IsPlacingPolygon { get; set; }
    
    /// <summary>
    /// The polygon's last point is a trailing vertex that follows the mouse. With only the first
    /// point placed, a second point is added to act as that vertex. After that, the point is moved
    /// instead, snapping within the snap threshold while Shift is held. Losing mouse capture ends
    /// the polygon.
    /// </summary>
    protected virtual bool OnPolygonMouseMove(Point targetPoint) {
        if (!IsPlacingPolygon) {
            return false;
        }

        if (!IsMouseCaptured) {
            EndPolygon();  
            return true;
        }

        if (Target.Item.Shape is FreeformShape polygon) {
            if (polygon.Count == 1) {
                polygon.Add(targetPoint);
            }
            else if (IsShiftPressed) {
                polygon.UpdateLast(targetPoint, true, GetSnapThreshold());    
            }
            else {
                polygon.UpdateLast(targetPoint);    
            }
        }

        return true;
    }
    
    /// <summary>
    /// Each move appends a point, which builds the freehand stroke; Shift adds with snapping.
    /// Losing mouse capture ends placement through EndPolygon, which also dedupes and ends the
    /// interaction.
    /// </summary>
    protected virtual bool OnDrawMouseMove(Point targetPoint) {
        if (!IsPlacingDrawing) {
            return false;
        }

        if (!IsMouseCaptured) {
            EndPolygon();
            return true;
        }

        if (Target.Item.Shape is FreeformShape polygon) {
            if (IsShiftPressed) {
                polygon.Add(targetPoint, true, GetSnapThreshold());    
            }
            else {
                polygon.Add(targetPoint);    
            }
        }

        return true;
    }
    
    /// <summary>
    /// During placement, mouse-down events are marked handled, but the base handler still runs for
    /// every event.
    /// </summary>
    protected override void OnMouseDown(MouseButtonEventArgs e) {
        if (IsPlacingPolygon) {
            if (e.ClickCount == 2) {
                EndPolygon();
            }
            else {
                var clickPoint = e.GetPosition(Container);
                
                // The position is relative to the container, so any coordinate below 0 or beyond
                // its width or height means the click fell outside it.
                if (clickPoint.X < 0 || clickPoint.Y < 0 || 
                    clickPoint.X > Container.Width || clickPoint.Y > Container.Height) {
                    
                    EndPolygon();
                }
                else if (TryGetMouseAtTarget(e, out var action)) {                    
                    if (Target.Item.Shape is FreeformShape polygon && polygon.Points.ReadOnly.Count > 1) {
                        // Check if the click is close to the first or the last placed vertex.
                        var dragTolerance = CanvasContext.Settings.HitTolerance * 2;
                        var canvasPoint = action.Position.Transform(Target.Item.Transforms.ToCanvas);
                        var testPoint = canvasPoint.Expand(dragTolerance);
                        var targetPoint = testPoint.Transform(Target.Item.Transforms.ToCanvas.Inverse);

                        // The index Count - 2 is the last placed vertex, because the final point
                        // is the trailing one that follows the mouse.
                        if (polygon.Points[0].IsWithin(targetPoint) || polygon[polygon.Count - 2].IsWithin(targetPoint)) {
                            EndPolygon();
                        }
                    }
                }
            }
            
            e.Handled = true;
        }
        else if (IsPlacingDrawing) {
            e.Handled = true;
        }
        base.OnMouseDown(e);
    }

    /// <summary>
    /// Polygon vertices are added on mouse up, not on mouse down.
    /// </summary>
    protected override void OnMouseUp(MouseButtonEventArgs e) {
        if (!TryGetMouseAtTarget(e, out var action)) {
            return;
        }

        Point clickPoint = action.Position;

        if (IsPlacingPolygon) {
            var polygon = Target.Item?.Shape as FreeformShape;
            Guard.IsNotNull(polygon, "shape", LogLevel.Error);

            // The vertex is shifted by one screen pixel right and down: it is converted to screen
            // space, translated by (1, 1) and converted back. The offset is therefore one pixel at
            // any zoom.
            var screenPoint = clickPoint
                .Transform(Target.Item.Transforms.ToScreen(CanvasViewModel, true))
                .Translate(1, 1)
                .Transform(Target.Item.Transforms.ToScreen(CanvasViewModel, true).Inverse);

            polygon.Add(screenPoint);

            // Reaching PointLimit closes the polygon after logging the limit.
            if (polygon.Count >= PointLimit) {
                Log.Info($"Closing shape because size limit was reached ({PointLimit:N0} points).");
                EndPolygon();
            }

            e.Handled = true;
        }
        else if (IsPlacingDrawing) {
            EndDrawing();
            IsPlacingDrawing = false;
            e.Handled = true;
        }
        
        base.OnMouseUp(e);
    }

    /// <summary>
    /// The finally block makes the base handler run even on the early returns.
    /// </summary>
    protected override void OnMouseMove(MouseEventArgs e) {
        try {
            if (Parent == null || !Target.Item.IsVisible || !TryGetMouseAtTarget(e, out var action)) {
                return;
            }

            if (IsPlacingPolygon) {
                OnPolygonMouseMove(action.Position);
                e.Handled = true;
            }
            else if (IsPlacingDrawing) {
                OnDrawMouseMove(action.Position);
                e.Handled = true;
            }
        }
        finally {
            base.OnMouseMove(e);
        }
    }

    /// <summary>
    /// Removes near-duplicate neighbouring points within the simplify threshold, passing whether
    /// the shape is closed. The before and after counts are logged only when something was removed,
    /// and the result tells whether anything was.
    /// </summary>
    private bool DedupeTarget() {
        var shape = Target.Item?.Shape;
        Guard.IsNotNull(shape, "shape", LogLevel.Error);

        var originalCount = shape.Count;

        if (shape.DedupeContiguous(shape.IsClosed, Tolerance.Offset(SimplifyThreshold))) {
            Log.Info($"Shape optimized from {originalCount} to {shape.Count} points.");
            return true;
        }

        return false;
    }
}
