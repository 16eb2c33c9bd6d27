using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using OblaRo.Controls.Indicators;
using OblaRo.Devices;
using OblaRo.Drawing;
using OblaRo.Drawing.Annotations;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Spatial;
using OblaRo.ViewModels;
using OblaRo.Windows.Controls;
using MouseButton = System.Windows.Input.MouseButton;
using Point = OblaRo.Spatial.Point;
using Size = OblaRo.Spatial.Size;

namespace OblaRo.Controls;

public partial class CanvasControl : ViewControl<ICanvasViewModel>
{
    /// <summary>
    /// The area the canvas is drawn in, in the control's own units; false while the control is not
    /// laid out.
    /// </summary>
    public bool TryGetRenderBounds(out Extent bounds)
    {
        if (!IsLoaded || ActualWidth <= 0 || ActualHeight <= 0)
        {
            bounds = default;
            return false;
        }

        bounds = new Extent(0f, 0f, (float)ActualWidth, (float)ActualHeight);
        return true;
    }

    /// <summary>
    /// A press records itself for the context selection that OnMouseUp completes (the point in
    /// screen space, as OnMouseUp measures it); a left press also cancels any pending mouse
    /// interaction and starts the active tool's.
    /// </summary>
    protected override void OnMouseDown(MouseButtonEventArgs e)
    {
        base.OnMouseDown(e);

        if (!TryGetViewModelForInteraction(out _, out _))
        {
            return;
        }

        CanvasDrawingVisual? targetedContent =
            GetContentAtMouse(e, out WpfMouseAction actionAtCanvas, out Point mouseAtScreen);
        _mouseDownContent = targetedContent;
        _mouseDownPoint = mouseAtScreen;

        if (e.ChangedButton != MouseButton.Left)
        {
            return;
        }

        _mouseInteractionCts?.Cancel();
        _mouseInteractionCts?.Dispose();
        _mouseInteractionCts = new CancellationTokenSource();

        _ = BeginToolInteraction(actionAtCanvas.Position, _mouseInteractionCts.Token);
    }

    /// <summary>
    /// The mouse at a canvas point, in <paramref name="content"/>'s item coordinates, with the
    /// buttons as they are now; null without content. <paramref name="relativeTo"/> is the element
    /// whose canvas the point is in.
    /// </summary>
    protected static WpfMouseAction? GetMouseAtContent(IInputElement relativeTo, CanvasDrawing? content,
        Point pointAtCanvas)
    {
        if (content == null)
        {
            return null;
        }

        Point pointAtItem = pointAtCanvas.Transform(content.Transforms.ToCanvas.Inverse);
        return new WpfMouseAction(pointAtItem, Mouse.LeftButton == MouseButtonState.Pressed,
            Mouse.MiddleButton == MouseButtonState.Pressed, Mouse.RightButton == MouseButtonState.Pressed,
            OblaRo.Devices.MouseButton.None, 0, default);
    }

    /// <summary>
    /// Runs the active tool at a press. The tools with a gesture of their own (select, pan, timeline
    /// pan, text scrolling, split) run it; the tools that place by a gesture (the annotation tools,
    /// zoom) run a placement on the drawing under the press that takes annotations or zooms.
    /// </summary>
    private async Task BeginToolInteraction(Point pointAtCanvas, CancellationToken token)
    {
        try
        {
            CanvasTool tool = ActiveTool;
            CanvasDrawingVisual? annotatedVisual = null;
            if (tool is not (CanvasTool.Pan or CanvasTool.TimelinePan or CanvasTool.ScrollingText or
                    CanvasTool.CountdownText or CanvasTool.Split) &&
                GetCurrentPlacementMode() is not (PlacementMode.None or PlacementMode.Click))
            {
                tool = CanvasTool.Placement;
                annotatedVisual = GetInteractiveContentAtPoint(pointAtCanvas,
                    p => p.Item is AnnotatedDrawing a && (a.CanHaveChildAnnotations || a.CanUserZoom));
            }

            await OnToolMouseDown(tool, pointAtCanvas, annotatedVisual, token);
        }
        catch (OperationCanceledException)
        {
            // The press was superseded or its placement abandoned.
        }
        catch (Exception ex)
        {
            Log.Handle(ex);
        }
    }

    /// <summary>
    /// Finishes a placement whose gesture ended. One whose area on screen is below
    /// <paramref name="minSize"/> on both sides is undone. A zoom (no placed visual) shows the
    /// rubber band's area of the drawing and is recorded for undo. A new annotation joins its
    /// parent if it is not there yet (a rubber-band placement), is recorded for undo as added, and
    /// a text note then opens for typing. The placement indicator leaves the indicator layer, a
    /// rubber band with the proxy it drew on the canvas.
    /// </summary>
    private bool EndPlacement(PlacementIndicator? indicator, CanvasDrawingVisual? placedVisual, Size minSize,
        CanvasDrawingVisual annotatedVisual, CancellationToken token)
    {
        if (!IsPlacementValid(indicator, placedVisual, minSize))
        {
            Log.Info("Placement below the minimum size; undone.");
            CancelPlacement();
            return false;
        }

        _ = Indicators?.ClearPlacement();

        if (placedVisual == null)
        {
            if (indicator == null)
            {
                return false;
            }

            Extent zoomAtItem = indicator.Target.Item.Shape.Bounds;
            Log.Info($"Zoom to {zoomAtItem}");
            CanvasChange change = FitLayout.ShowBounds(annotatedVisual.Item, zoomAtItem);
            if (TryGetViewModel(out ICanvasViewModel? viewModel))
            {
                viewModel!.AddUndoAction(change, new UserAction("Zoom"));
            }

            return true;
        }

        var annotation = (Annotation)placedVisual.Item;
        if (annotation.Parent == null && annotatedVisual.Item is AnnotatedDrawing annotated)
        {
            annotatedVisual.Children.Add(placedVisual);
            annotated.Children.Add(annotation);
        }

        // Cleared before the undo entry, so the addition is recorded (OnItemEdited skips the
        // annotation still being placed).
        NewAnnotation = null;
        Log.Info($"Placed annotation: {annotation} at {annotation.Bounds}");
        OnItemAdded(annotation);

        if (annotation is TextAnnotation)
        {
            _ = SetTextEditing(placedVisual);
        }

        return true;
    }

    /// <summary>
    /// Undoes a placement that did not finish: the new annotation leaves its parent (its visual
    /// follows) with nothing recorded for undo, and a placement indicator still shown leaves the
    /// indicator layer (a rubber band with the proxy it drew on the canvas).
    /// </summary>
    private void CancelPlacement()
    {
        Annotation? annotation = NewAnnotation;
        NewAnnotation = null;
        if (annotation != null)
        {
            Log.Info($"Placement cancelled: {annotation}");
            annotation.Parent?.Children.Remove(annotation);
        }

        _ = Indicators?.ClearPlacement();
    }

    /// <summary>
    /// Places the active annotation tool's annotation, with that tool's settings, at a press over
    /// <paramref name="boundsAtVisual"/>. The tools whose annotation is placed elsewhere (the
    /// visualization and text tools above, the exhibit sticker by its own view) place nothing here.
    /// </summary>
    private Task<bool> BeginToolAnnotationPlacement(Extent boundsAtVisual, CanvasDrawingVisual annotatedVisual,
        CancellationToken token)
    {
        if (ToolSettings is not { } s)
        {
            return Task.FromResult(false);
        }

        Task<bool> Place<TAnnotation>(AnnotationSettings settings) where TAnnotation : Annotation, new() =>
            BeginAnnotationPlacement<TAnnotation>(settings, boundsAtVisual, annotatedVisual, token);

        return ActiveTool switch
        {
            CanvasTool.Arrow => Place<ArrowAnnotation>(s.ArrowSettings),
            CanvasTool.Line => Place<LineAnnotation>(s.LineSettings),
            CanvasTool.Freehand => Place<FreehandAnnotation>(s.FreehandSettings),
            CanvasTool.Rectangle or CanvasTool.FilledRectangle => Place<RectangleAnnotation>(s.ActiveRectangleSettings),
            CanvasTool.Ellipse or CanvasTool.FilledEllipse => Place<EllipseAnnotation>(s.ActiveEllipseSettings),
            CanvasTool.Polyline => Place<PolylineAnnotation>(s.ActivePolygonSettings),
            CanvasTool.FilledPolygon => Place<PolygonAnnotation>(s.ActivePolygonSettings),
            CanvasTool.Callout => Place<CalloutAnnotation>(s.CalloutSettings),
            CanvasTool.Invert => Place<InvertAnnotation>(s.InvertSettings),
            CanvasTool.Redact => Place<RedactAnnotation>(s.RedactSettings),
            CanvasTool.Obscure => Place<ObscureAnnotation>(s.BlurSettings),
            CanvasTool.Focus => Place<FocusAnnotation>(s.BlurSettings),
            CanvasTool.Stamp => Place<StampAnnotation>(s.StampSettings),
            _ => Task.FromResult(false)
        };
    }

    private void HandleToolChanged(object? sender, EventArgs e)
    {
        // The tool settings can change the tool off the UI thread (their colour refresh), so the
        // tool's cursor is set on the control's own.
        Dispatcher.InvokeAsync(UpdateCursor);
    }
}
