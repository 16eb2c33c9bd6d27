/*
 * Draws selection handles around one canvas drawing and turns mouse drags on them into resize or
 * vertex edits. GetIndicatorParts builds the extent rectangle, the outline and the edge, corner
 * and vertex handles. A single left click on a handle starts an interaction through
 * BeginMouseInteraction, which captures the mouse, stores the cancellation token and raises
 * BeginEdit. Mouse moves go through OnDragHandleMouseMove to UpdateEdge, UpdateCorner or
 * UpdateVertex. Mouse up commits through EndMouseInteraction, while Escape or a cancelled token
 * cancels, and EndEdit then reports the resulting change. The drag index properties, Interaction
 * and the stored token are the state these steps share, and the Begin methods refuse to start
 * while any drag index is set.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using OblaRo.Collections;
using OblaRo.Devices;
using OblaRo.Drawing;
using OblaRo.Drawing.Annotations;
using OblaRo.Extensions;
using OblaRo.Services;
using OblaRo.Spatial;
using OblaRo.ViewModels;
using Point = OblaRo.Spatial.Point;
using Rectangle = OblaRo.Spatial.Rectangle;
using Vector = OblaRo.Spatial.Vector;
using OblaRo.Windows.Controls.Indicators;
using Brush = System.Windows.Media.Brush;

namespace OblaRo.Controls.Indicators
{
  /// <summary>
  /// Indicator that is both drawn and hit-tested: the handle lists it fills while rendering are the
  /// same objects DragHandle later returns to the mouse handlers.
  /// </summary>
  public class ManipulationIndicator : Indicator
  {
    public const int PointLimit = 1000;

    /// <summary>
    /// Side length of the square edge handles, centred on each edge midpoint by CreateEdgeHandle.
    /// </summary>
    public const float EdgeHandleSize = 6.0f;

    public const float EdgeHandleStrokeThickness = 1.0f;

    public const float EdgeHandleCornerRadius = 1.0f;

    /// <summary>
    /// Side length of the square corner and vertex handles, and the size IsHandleValid expects when
    /// it decides whether to reuse a handle.
    /// </summary>
    public const float VertexHandleSize = 10.0f;

    public const float VertexHandleStrokeThickness = 2.0f;

    public const float VertexHandleCornerRadius = 3.0f;

    private bool _isExtentVisible;

    private bool _isVertexEditingEnabled;

    /// <summary>
    /// Token given to the current drag. It is checked on each mouse move and reset to default when
    /// the interaction ends, so later checks see an uncancelled token.
    /// </summary>
    private CancellationToken _mouseInteractionToken;

    public event EventHandler? BeginEdit;

    public event EventHandler<InteractionChangeEventArgs>? EndEdit;

    /// <summary>
    /// Index i holds the handle for shape point i. Handles are kept between refreshes and replaced
    /// only when they no longer match their point.
    /// </summary>
    protected List<IndicatorVertexHandle> VertexHandles { get; } = new List<IndicatorVertexHandle>();

    protected List<IndicatorCornerHandle> CornerHandles { get; } = new List<IndicatorCornerHandle>();

    protected List<IndicatorEdgeHandle> EdgeHandles { get; } = new List<IndicatorEdgeHandle>();

    /// <summary>
    /// ZIndex 3 places the indicator in the stack. Resize and vertex editing start from the item's
    /// own permission flags.
    /// </summary>
    public ManipulationIndicator(ItemVisual<CanvasDrawing> target, ICanvasViewModel canvasViewModel)
      : base(target, canvasViewModel)
    {
      ZIndex = 3;

      IsExtentVisible = Target.Item.CanUserResize;
      IsVertexEditingEnabled = Target.Item.CanUserEditVertices;

      // A null pen counts as thickness 0 in the Has*Handles checks, so with these values handle
      // visibility depends only on the extent and vertex-editing flags.
      EdgeHandleStroke = null;
      VertexHandleStroke = null;
      HandleFill = null;
    }

    /// <summary>
    /// The index is stored only after the interaction starts. On failure IsDraggingHandle stays
    /// false, and a drag that is already running is not replaced.
    /// </summary>
    public bool BeginVertexDrag(int vertexIndex, CancellationToken token = default)
    {
      if (IsDraggingHandle || !BeginMouseInteraction<VertexInteraction>(token))
        return false;

      DragVertexIndex = vertexIndex;
      return true;
    }

    public bool BeginCornerDrag(int cornerIndex, CancellationToken token = default)
    {
      if (IsDraggingHandle || !BeginBoundsInteraction(token))
        return false;

      DragCornerIndex = cornerIndex;
      return true;
    }

    public bool BeginEdgeDrag(int edgeIndex, CancellationToken token = default)
    {
      if (IsDraggingHandle || !BeginBoundsInteraction(token))
        return false;

      DragEdgeIndex = edgeIndex;
      return true;
    }

    /// <summary>
    /// Corner and edge drags both start here, so a subclass can supply a different bounds
    /// interaction in one place.
    /// </summary>
    protected virtual bool BeginBoundsInteraction(CancellationToken token = default)
    {
      return BeginMouseInteraction<ResizeInteraction>(token);
    }

    protected bool BeginMouseInteraction<TInteraction>(CancellationToken token = default)
      where TInteraction : DrawingInteraction, new()
    {
      // Mouse capture, Keyboard and the interaction must run on the UI thread. Calls from other
      // threads are marshalled with a blocking Invoke and return its result.
      if (!Dispatcher.CheckAccess())
        return Dispatcher.Invoke(() =>
                                   BeginMouseInteraction<TInteraction>(token));

      // An already cancelled token starts nothing, so no capture is taken and no BeginEdit is
      // raised.
      if (token.IsCancellationRequested)
        return false;

      // If capture fails, the method returns before any state is touched.
      if (!CaptureMouse())
        return false;

      _mouseInteractionToken = token;

      var drawing = Target.Item;

      // Modifiers are captured at the start of the drag. OnKeyDown keeps them current afterwards.
      DragModifiers = Keyboard.Modifiers;
      Interaction = drawing.BeginInteraction<TInteraction>(CanvasContext!);
      OnBeginEdit();
      return true;
    }

    /// <summary>
    /// Reads the cancellation state before clearing the token, then releases capture. It either
    /// cancels the interaction with a CanvasChange.None delta or commits it with End and keeps the
    /// change that End returns. Interaction is cleared before EndEdit fires.
    /// </summary>
    protected void EndMouseInteraction(bool cancelInteraction = false)
    {
      bool isCancelled = _mouseInteractionToken.IsCancellationRequested;
      _mouseInteractionToken = default;

      ReleaseMouseCapture();

      var delta = CanvasChange.None;
      if (cancelInteraction || isCancelled)
        Interaction?.Cancel();
      else
        delta = Interaction!.End();

      Interaction = null;
      OnEndEdit(delta);
    }

    /// <summary>
    /// Gives the snap distance in item space: twice the hit tolerance in screen units, mapped
    /// through the inverse of the item's screen transform. For example, with a tolerance of 4 and a
    /// pure 2x zoom, 8 screen units become 4 item units.
    /// </summary>
    protected Vector GetSnapThreshold()
    {
      float cursorClickThreshold = CanvasContext!.Settings.HitTolerance * 2.0F;

      var screenToClient = Target.Item.Transforms.ToScreen(CanvasViewModel).Inverse;
      var vector = new Vector(cursorClickThreshold).Transform(screenToClient);

      return vector;
    }

    /// <summary>
    /// Parts are listed as extent, outline, edge handles, corner handles, then vertex handles. Each
    /// call also rebuilds the handle lists that DragHandle reads.
    /// </summary>
    protected override IReadOnlyList<IndicatorPart> GetIndicatorParts(out GeometryDrawing? targetDrawing)
    {
      Shape shape;
      var parts = new List<IndicatorPart>();
      targetDrawing = CreateTransformedGeometryDrawing(out shape);

      // With no geometry, the handle lists are not refreshed, so they keep their previous
      // contents.
      if (targetDrawing == null)
        return ReadOnlyArray<IndicatorPart>.Empty;

      if (IsExtentVisible)
      {
        // The extent rectangle is the bounds of the transformed outline, frozen so the drawing
        // cannot change afterwards.
        var extentStroke = new GeometryDrawing(null, ExtentStroke, new RectangleGeometry(targetDrawing.Bounds));
        extentStroke.Freeze();

        Extent = new IndicatorStroke(extentStroke, HitCondition.None);
        parts.Add(Extent);
      }

      // The outline takes a strong hit condition only when the item can be selected.
      var hitCondition = Item.CanUserSelect ? HitCondition.Strong : HitCondition.None;
      var drawingStroke = new IndicatorStroke(targetDrawing, hitCondition);
      parts.Add(drawingStroke);

      parts.AddRange(RefreshEdgeHandles(shape));
      parts.AddRange(RefreshCornerHandles(shape));
      parts.AddRange(RefreshVertexHandles(shape));

      return parts;
    }

    /// <summary>
    /// Applies the selection style and then builds the extent pen from a clone of the settings
    /// stroke, so the platform conversion works on its own copy. Missing settings flow through as
    /// null.
    /// </summary>
    protected override void UpdateIndicatorStyle()
    {
      var style = CanvasContext?.Settings.SelectionIndicatorStyle;
      UpdateIndicatorStyle(style);

      var extentStyle = CanvasContext?.Settings.SelectionIndicatorExtentStyle;
      var extentStroke = extentStyle?.Stroke?.Clone();
      var extentPen = MediaProvider.GetPlatformStroke(extentStroke, Target.Item, CanvasContext);
      ExtentStroke = extentPen;
    }

    /// <summary>
    /// Edges are 0 top, 1 right, 2 bottom and 3 left, matching CreateEdgeHandle. If the cursor
    /// moves past the opposite edge, the drag switches to that edge, which is placed with
    /// PreviewSetPoint. Otherwise only the dragged side moves, keeping a minimum size of 0.001.
    /// </summary>
    protected virtual bool UpdateEdge(Point targetPoint, IndicatorEdgeHandle handle)
    {
      if (Interaction is not BoundsInteraction boundsInteraction)
        return false;

      var drawing = Target.Item;

      int edgeIndex = DragEdgeIndex ?? -1;
      if (edgeIndex == -1)
        return false;

      var shape = drawing.Shape;
      var bounds = shape.Bounds.ToRectangle();

      const float minimumSize = 0.001F;
      switch (edgeIndex)
      {
        // Example with Y=10 and height 20, so the bottom is at 30. A target Y of 5 gives height 25
        // and Y 5. A target Y of 35 is past the bottom, so the index becomes 2 and rectangle point
        // 2 is moved to Y 35.
        case 0:
          if (targetPoint.Y > bounds.Bottom)
          {
            edgeIndex = 2;
            bounds = bounds.PreviewSetPoint(ref edgeIndex, new Point(bounds.Points[edgeIndex].X, targetPoint.Y))!;
          }
          else
          {
            // Height is computed from the old bottom before Y moves. Setting Y first would change
            // Bottom and give the wrong height.
            bounds.Height = Math.Max(minimumSize, bounds.Bottom - targetPoint.Y);
            bounds.Y = targetPoint.Y;
          }

          break;
        case 1:
          if (targetPoint.X < bounds.X)
          {
            edgeIndex = 3;
            bounds = bounds.PreviewSetPoint(ref edgeIndex, new Point(targetPoint.X, bounds.Points[edgeIndex].Y))!;
          }
          else
          {
            // The right and bottom edges change only the size, because the origin stays fixed.
            bounds.Width = Math.Max(minimumSize, targetPoint.X - bounds.X);
          }

          break;
        case 2:
          if (targetPoint.Y < bounds.Y)
          {
            edgeIndex = 0;
            bounds = bounds.PreviewSetPoint(ref edgeIndex, new Point(bounds.Points[edgeIndex].X, targetPoint.Y))!;
          }
          else
          {
            bounds.Height = Math.Max(minimumSize, targetPoint.Y - bounds.Y);
          }

          break;
        case 3:
          if (targetPoint.X > bounds.Right)
          {
            edgeIndex = 1;
            bounds = bounds.PreviewSetPoint(ref edgeIndex, new Point(targetPoint.X, bounds.Points[edgeIndex].Y))!;
          }
          else
          {
            bounds.Width = Math.Max(minimumSize, bounds.Right - targetPoint.X);
            bounds.X = targetPoint.X;
          }

          break;
        default:
          throw new InvalidOperationException();
      }

      // An empty result applies nothing and leaves the drag index unchanged.
      if (bounds.Size.IsEmpty)
        return false;

      // DragEdgeIndex still holds the previous edge here, so a flip is detected exactly when the
      // side changed during this move.
      bool flipHorizontal = (edgeIndex == 1 && DragEdgeIndex == 3) ||
                                  (edgeIndex == 3 && DragEdgeIndex == 1);
      bool flipVertical = (edgeIndex == 0 && DragEdgeIndex == 2) ||
                                (edgeIndex == 2 && DragEdgeIndex == 0);

      // If the bounds are rejected, the index and flip are not applied, and the next move starts
      // again from the old edge.
      if (!boundsInteraction.SetBounds(bounds.Bounds))
        return false;

      // Stores the new edge so that later moves drag the side now under the cursor.
      DragEdgeIndex = edgeIndex;
      shape.Flip(flipHorizontal, flipVertical);
      return true;
    }

    /// <summary>
    /// Same pattern as UpdateEdge for corners: PreviewSetPoint may rewrite cornerIndex when the
    /// cursor crosses a side, and the crossing decides the flips.
    /// </summary>
    protected virtual bool UpdateCorner(Point targetPoint, IndicatorCornerHandle handle)
    {
      if (Interaction is not BoundsInteraction boundsInteraction)
        return false;

      var drawing = Target.Item;
      int cornerIndex = DragCornerIndex ?? -1;
      if (cornerIndex == -1 || drawing == null)
        return false;

      var shape = drawing.Shape;
      var bounds = shape.Bounds.ToRectangle();

      // When true, both PreviewSetPoint and SetBounds keep the aspect during the drag.
      bool lockAngle = IsAngleConstrained;

      bounds = bounds.PreviewSetPoint(ref cornerIndex, targetPoint, lockAngle)!;
      if (bounds.Size.IsEmpty)
        return false;

      // Corners are indexed 0 to 3. Going from the 0/3 pair to the 1/2 pair crosses horizontally,
      // and going from the 0/1 pair to the 2/3 pair crosses vertically. PreviewSetPoint may rewrite
      // cornerIndex when the cursor passes the opposite side.
      bool flipHorizontal = (cornerIndex.EqualsAny(0, 3) && DragCornerIndex.EqualsAny(1, 2)) ||
                                  (cornerIndex.EqualsAny(1, 2) && DragCornerIndex.EqualsAny(0, 3));
      bool flipVertical = (cornerIndex.EqualsAny(0, 1) && DragCornerIndex.EqualsAny(2, 3)) ||
                                (cornerIndex.EqualsAny(2, 3) && DragCornerIndex.EqualsAny(0, 1));

      // If SetBounds rejects the bounds, the corner index stays the same and no flip is applied.
      if (!boundsInteraction.SetBounds(bounds.Bounds, lockAngle))
        return false;

      DragCornerIndex = cornerIndex;
      shape.Flip(flipHorizontal, flipVertical);
      return true;
    }

    /// <summary>
    /// Moves one vertex through the vertex interaction. With Shift held, it passes snapping and the
    /// threshold from GetSnapThreshold.
    /// </summary>
    protected virtual bool UpdateVertex(Point targetPoint, IndicatorVertexHandle handle)
    {
      if (Interaction is not VertexInteraction vertexInteraction)
        return false;

      var drawing = Target.Item;
      int vertexIndex = DragVertexIndex ?? -1;
      if (vertexIndex == -1 || drawing == null)
        return false;

      // The using block disposes the suspension scope even if SetPoint throws.
      using (drawing.BeginNotifySuspensionScope(true))
      {
        bool wasEmpty = drawing.Shape.IsEmpty;
        var shape          = drawing.Shape;
        if (vertexIndex == -1)
          return false;

        // Checks that reading the shape did not change whether it counts as empty.
        Guard.IsFalse(wasEmpty != shape.IsEmpty, "emptyChanged");

        if (IsShiftPressed)
          vertexInteraction.SetPoint(ref vertexIndex, targetPoint, true, GetSnapThreshold());
        else
          vertexInteraction.SetPoint(ref vertexIndex, targetPoint);
      }

      return true;
    }

    /// <summary>
    /// A cancelled token clears all drag indices before ending, so IsDraggingHandle is false by the
    /// time EndEdit fires. Otherwise it dispatches on the handle's runtime type and returns whether
    /// the update applied.
    /// </summary>
    protected virtual bool OnDragHandleMouseMove(Point targetPoint, IndicatorHandle? handle)
    {
      if (_mouseInteractionToken.IsCancellationRequested)
      {
        DragEdgeIndex = null;
        DragCornerIndex = null;
        DragVertexIndex = null;
        EndMouseInteraction(cancelInteraction: true);
        return false;
      }

      // Updates need an active drag, mouse capture and a resolved handle.
      if (!IsDraggingHandle || !IsMouseCaptured || handle is null)
        return false;

      switch (handle)
      {
        case IndicatorCornerHandle corner:
          return UpdateCorner(targetPoint, corner);

        case IndicatorVertexHandle vertex:
          return UpdateVertex(targetPoint, vertex);

        case IndicatorEdgeHandle edge:
          return UpdateEdge(targetPoint, edge);

        default: return false;
      }
    }

    /// <summary>
    /// Modifiers are refreshed on each key. Escape cancels only while an interaction exists and
    /// marks the key as handled.
    /// </summary>
    protected override void OnKeyDown(KeyEventArgs e)
    {
      DragModifiers = e.KeyboardDevice.Modifiers;

      if (e.Key == Key.Escape && Interaction != null)
      {
        EndMouseInteraction(cancelInteraction: true);
        DragEdgeIndex = null;
        DragCornerIndex = null;
        DragVertexIndex = null;

        e.Handled = true;
      }

      base.OnKeyDown(e);
    }

    /// <summary>
    /// Only a single left click on the target starts a drag. The update runs right away at the
    /// press position, so the shape follows the cursor before any move event arrives.
    /// </summary>
    protected override void OnMouseDown(MouseButtonEventArgs e)
    {
      if (e.IsSingleLeftClick() && TryGetMouseAtTarget(e, out var mouseAction))
      {
        switch (GetContentAtMouse(e))
        {
          case IndicatorEdgeHandle edge:
            e.Handled = BeginEdgeDrag(edge.HandleIndex);
            OnDragHandleMouseMove(mouseAction.Position, DragHandle);
            break;

          case IndicatorCornerHandle corner:
            e.Handled = BeginCornerDrag(corner.HandleIndex);
            OnDragHandleMouseMove(mouseAction.Position, DragHandle);
            break;

          case IndicatorVertexHandle vertex:
            e.Handled = BeginVertexDrag(vertex.HandleIndex);
            OnDragHandleMouseMove(mouseAction.Position, DragHandle);
            break;
        }
      }

      base.OnMouseDown(e);
    }

    /// <summary>
    /// While the left button is still pressed, releasing another button does not end the drag.
    /// </summary>
    protected override void OnMouseUp(MouseButtonEventArgs e)
    {
      if (e.LeftButton == MouseButtonState.Pressed)
        return;

      if (IsDraggingHandle)
      {
        // Indices are cleared before the interaction ends, so handlers of EndEdit see no active
        // drag.
        DragEdgeIndex = null;
        DragCornerIndex = null;
        DragVertexIndex = null;

        EndMouseInteraction(cancelInteraction: false);
        e.Handled = true;
      }

      base.OnMouseUp(e);
    }

    /// <summary>
    /// The base handler runs in finally, so it is called on every path, including the early
    /// returns.
    /// </summary>
    protected override void OnMouseMove(MouseEventArgs e)
    {
      try
      {
        bool isShiftPressed = IsShiftPressed;

        if (_mouseInteractionToken.IsCancellationRequested)
        {
          DragEdgeIndex = null;
          DragCornerIndex = null;
          DragVertexIndex = null;
          EndMouseInteraction(cancelInteraction: true);
          return;
        }

        // bail if not visible
        if (Parent is null || !Target.Item.IsVisible)
          return;

        if (!TryGetMouseAtTarget(e, out var mouseAction))
          return;

        if (IsDraggingHandle)
        {
          OnDragHandleMouseMove(mouseAction.Position, DragHandle);
          e.Handled = true;
        }
      }
      finally
      {
        base.OnMouseMove(e);
      }
    }

    /// <summary>
    /// Raised once per successful start, after capture and the new Interaction are in place.
    /// </summary>
    protected virtual void OnBeginEdit() => BeginEdit?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// Carries the committed change, or CanvasChange.None when cancelled, together with the edited
    /// item.
    /// </summary>
    protected virtual void OnEndEdit(CanvasChange delta) =>
      EndEdit?.Invoke(this, new InteractionChangeEventArgs(delta, Target.Item));

    /// <summary>
    /// Settings changes restyle the pens first and then request a render with true, which rebuilds
    /// the handles with the new pens.
    /// </summary>
    protected override void OnPresentationSettingsChanged()
    {
      base.OnPresentationSettingsChanged();
      UpdateIndicatorStyle();
      InvalidateRender(true);
    }

    /// <summary>
    /// Rebuilt from scratch on each call: four handles whose HandleIndex 0 to 3 matches the edge
    /// numbering in UpdateEdge.
    /// </summary>
    protected virtual IReadOnlyArray<IndicatorEdgeHandle> RefreshEdgeHandles(Shape shape)
    {
      EdgeHandles.Clear();

      if (!HasEdgeHandles)
        return EdgeHandles.AsReadOnlyArray();

      var bounds = shape.Bounds;
      var edges = Enumerable
        .Range(0, 4)
        .Select(i => new
        {
          Index = i,
          Handle = CreateEdgeHandle(i, bounds)
        })
        .Select(anon => new IndicatorEdgeHandle(anon.Handle, anon.Index))
        .ToArray();

      EdgeHandles.AddRange(edges);

      return EdgeHandles.AsReadOnlyArray();
    }

    /// <summary>
    /// One frozen template is cloned and centred on each rectangle point. A handle's index is its
    /// point's position in bounds.Points, which is the index UpdateCorner receives.
    /// </summary>
    protected virtual IReadOnlyArray<IndicatorCornerHandle> RefreshCornerHandles(Shape shape)
    {
      CornerHandles.Clear();

      if (!HasCornerHandles)
        return CornerHandles.AsReadOnlyArray();

      var bounds = shape.Bounds.ToRectangle();
      var cornerHandle = CreateVertexHandle();
      CornerHandles.AddRange(bounds.Points.Select((p, i) => new IndicatorCornerHandle(CloneHandle(cornerHandle, p), i)));
      return CornerHandles.AsReadOnlyArray();
    }

    /// <summary>
    /// Updates in place: it trims handles beyond the point count and replaces only missing or
    /// mismatched ones. For example, 5 handles and 3 points remove 2, and a point moved from
    /// (10,10) to (12,10) replaces only that handle.
    /// </summary>
    protected virtual IReadOnlyArray<IndicatorVertexHandle> RefreshVertexHandles(Shape shape)
    {
      if (!HasVertexHandles)
      {
        VertexHandles.Clear();
        return VertexHandles.WhereNotNull().ToReadOnly();
      }

      var points = shape.Points;
      int pointCount = points.Count;

      var vertexHandle = CreateVertexHandle();

      if (VertexHandles.Count > pointCount)
        VertexHandles.RemoveRange(pointCount, VertexHandles.Count - pointCount);

      for (int i = 0; i < pointCount; i++)
      {
        var point = points[i];

        if (VertexHandles.Count <= i || !IsHandleValid(VertexHandles[i], point))
        {
          if (VertexHandles.Count <= i)
            VertexHandles.Add(new IndicatorVertexHandle(CloneHandle(vertexHandle, point), i));
          else
            VertexHandles[i] = new IndicatorVertexHandle(CloneHandle(vertexHandle, point), i);
        }
      }

      return VertexHandles.WhereNotNull().ToReadOnly();
    }

    /// <summary>
    /// Starts from a square centred on the origin and shifts it to the chosen edge midpoint. An
    /// index outside 0 to 3 throws.
    /// </summary>
    protected virtual GeometryDrawing CreateEdgeHandle(int edgeIndex, Extent bounds)
    {
      var edgeHandleRect = new Rect(-EdgeHandleSize / 2, -EdgeHandleSize / 2, EdgeHandleSize, EdgeHandleSize);
      switch (edgeIndex)
      {
        case 0: //top
          edgeHandleRect.X += bounds.Center.X;
          edgeHandleRect.Y += bounds.Top;
          break;
        case 1: //right
          edgeHandleRect.X += bounds.Right;
          edgeHandleRect.Y += bounds.Center.Y;
          break;
        case 2: //bottom
          edgeHandleRect.X += bounds.Center.X;
          edgeHandleRect.Y += bounds.Bottom;
          break;
        case 3: //left
          edgeHandleRect.X += bounds.Left;
          edgeHandleRect.Y += bounds.Center.Y;
          break;
        default:
          throw new ArgumentOutOfRangeException(nameof(edgeIndex));
      }

      var edgeIndicatorGeometry = new RectangleGeometry(edgeHandleRect, EdgeHandleCornerRadius, EdgeHandleCornerRadius);
      var edgeIndicator = new GeometryDrawing(HandleFill, EdgeHandleStroke, edgeIndicatorGeometry);
      edgeIndicator.Freeze();

      return edgeIndicator;
    }

    /// <summary>
    /// Template square centred on the origin. CloneHandle moves copies of it into place.
    /// </summary>
    protected virtual GeometryDrawing CreateVertexHandle(int x = 0, int y = 0)
    {
      var vertexIndicatorGeometry = new RectangleGeometry(new Rect(-VertexHandleSize / 2, -VertexHandleSize / 2,
                                                                   VertexHandleSize, VertexHandleSize),
                                                          VertexHandleCornerRadius, VertexHandleCornerRadius);
      var vertexIndicator = new GeometryDrawing(HandleFill, VertexHandleStroke, vertexIndicatorGeometry);
      vertexIndicator.Freeze();

      return vertexIndicator;
    }

    /// <summary>
    /// A handle is reused only if its centre lies within 0.1 of the point and its size still equals
    /// VertexHandleSize. A null entry always counts as invalid.
    /// </summary>
    private bool IsHandleValid(IndicatorVertexHandle handle, Point p)
    {
      if (handle is null)
        return false;

      var indicatorBounds = handle.Drawing.Geometry.Bounds.ToExtent();
      var tolerance = Tolerance.Offset(0.1f);
      return indicatorBounds.Center.X.IsEquivalent(p.X, tolerance) &&
             indicatorBounds.Center.Y.IsEquivalent(p.Y, tolerance) &&
             indicatorBounds.Width.IsEquivalent(VertexHandleSize, tolerance) &&
             indicatorBounds.Height.IsEquivalent(VertexHandleSize, tolerance);
    }

    /// <summary>
    /// Coordinates are rounded with Math.Round's default midpoint-to-even rule, so 10.6 becomes 11
    /// and 10.5 becomes 10.
    /// </summary>
    private GeometryDrawing CloneHandle(GeometryDrawing handle, Point point) =>
      CloneHandle(handle, (int)Math.Round(point.X), (int)Math.Round(point.Y));

    /// <summary>
    /// Cloning a frozen drawing gives a copy that can be changed. Its rectangle is re-centred on
    /// (x, y) with the same size and then frozen again.
    /// </summary>
    private GeometryDrawing CloneHandle(GeometryDrawing handle, int x, int y)
    {
      var newHandle = handle.Clone();
      var geometry = (RectangleGeometry)newHandle.Geometry!;
      double width = geometry.Rect.Width;
      double height = geometry.Rect.Height;
      geometry.Rect = new Rect(x - width / 2, y - height / 2, width, height);
      newHandle.Freeze();

      return newHandle;
    }

    /// <summary>
    /// Looks up vertex, then corner, then edge. Each index is bounds-checked against the current
    /// list, so a refresh that shrank a list returns null instead of throwing.
    /// </summary>
    protected IndicatorHandle? DragHandle
    {
      get
      {
        if (DragVertexIndex is int vertexIndex && vertexIndex < VertexHandles.Count)
          return VertexHandles[vertexIndex];

        if (DragCornerIndex is int cornerIndex && cornerIndex < CornerHandles.Count)
          return CornerHandles[cornerIndex];

        if (DragEdgeIndex is int edgeIndex && edgeIndex < EdgeHandles.Count)
          return EdgeHandles[edgeIndex];

        return null;
      }
    }

    protected float SimplifyThreshold => 1F;

    protected ModifierKeys DragModifiers { get; set; }

    protected int? DragVertexIndex { get; set; }

    protected int? DragCornerIndex { get; set; }

    protected int? DragEdgeIndex { get; set; }

    /// <summary>
    /// True while any drag index is set. The Begin methods use this to refuse a second drag.
    /// </summary>
    protected bool IsDraggingHandle => IsDraggingEdgeHandle ||
                                       IsDraggingCornerHandle ||
                                       DragVertexIndex is not null;

    protected bool IsDraggingEdgeHandle => DragEdgeIndex is not null;

    protected bool IsDraggingCornerHandle => DragCornerIndex is not null;

    protected Brush? HandleFill { get; set; }

    protected Pen? VertexHandleStroke { get; set; }

    protected Pen? EdgeHandleStroke { get; set; }

    protected Pen? ExtentStroke { get; set; }

    /// <summary>
    /// With the null pens and fill set in the constructor, thickness reads as 0, so edge handles
    /// appear whenever the extent is visible.
    /// </summary>
    protected bool HasEdgeHandles => IsExtentVisible &&  // must have extent handles to show
                                   (!((float)(EdgeHandleStroke?.Thickness ?? 0.0)).IsGreaterThanAndNotEquivalent(0.0F) || HandleFill is not null);

    /// <summary>
    /// Vertex handles need editing enabled and a shape that is not rectangular, plus the same
    /// pen-or-fill test as the other handles.
    /// </summary>
    protected bool HasVertexHandles => IsVertexEditingEnabled &&
                                       !IsTargetRectangular &&
                                       (!((float)(VertexHandleStroke?.Thickness ?? 0.0)).IsGreaterThanAndNotEquivalent(0.0F) || HandleFill is not null);

    protected bool HasCornerHandles => IsExtentVisible &&
                                       (!((float)(VertexHandleStroke?.Thickness ?? 0.0)).IsGreaterThanAndNotEquivalent(0.0F) || HandleFill is not null);

    protected bool IsShiftPressed => Keyboard.IsKeyDown(Key.LeftShift) ||
                                     Keyboard.IsKeyDown(Key.RightShift);

    protected bool IsControlPressed => Keyboard.IsKeyDown(Key.LeftCtrl) ||
                                       Keyboard.IsKeyDown(Key.RightCtrl);

    /// <summary>
    /// For an ExhibitSticker during a corner drag the angle is locked unless Shift is held. In
    /// every other case Shift turns the lock on.
    /// </summary>
    protected virtual bool IsAngleConstrained => Target.Item is ExhibitSticker && IsDraggingCornerHandle ? !IsShiftPressed : IsShiftPressed;

    protected IndicatorStroke? Extent { get; set; }

    protected Interaction? Interaction { get; private set; }

    /// <summary>
    /// Returns false if the target, item or shape is null.
    /// </summary>
    public bool IsTargetRectangular => Target?.Item?.Shape?.IsRectangular ?? false;

    /// <summary>
    /// Both flags request a render only when the value actually changes.
    /// </summary>
    public bool IsVertexEditingEnabled
    {
      get => _isVertexEditingEnabled;
      set
      {
        if (_isVertexEditingEnabled == value)
          return;

        _isVertexEditingEnabled = value;
        InvalidateRender(false);
      }
    }

    public bool IsExtentVisible
    {
      get => _isExtentVisible;
      set
      {
        if (_isExtentVisible == value)
          return;

        _isExtentVisible = value;
        InvalidateRender(false);
      }
    }
  }
}
