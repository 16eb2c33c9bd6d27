/*
 * Turns mouse input over a canvas into edits of its drawings. It maps control coordinates to
 * canvas units, hit-tests the active content, and picks a drag, pan, scroll, zoom or
 * annotation-placement routine based on the active tool and the Ctrl key. Each drag-style routine
 * follows the same pattern: it begins an interaction on the item, attaches temporary MouseMove and
 * MouseUp handlers, and awaits a TaskCompletionSource that the mouse up completes. It then
 * detaches the handlers and ends the interaction in a finally block. Ended interactions become
 * undo actions through the view model; wheel-driven changes are first offered to the undo service
 * as a continuation of its last action. BindViewModel must run first, since it supplies the hit
 * tolerance and the indicator layer that every placement needs.
 */
using OblaRo.Collections;
using OblaRo.Controls.Indicators;
using OblaRo.Devices;
using OblaRo.Drawing;
using OblaRo.Drawing.Annotations;
using OblaRo.Extensions;
using OblaRo.Media;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Spatial;
using OblaRo.ViewModels;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Brush = System.Windows.Media.Brush;
using Point = OblaRo.Spatial.Point;
using Size = OblaRo.Spatial.Size;
using Vector = OblaRo.Spatial.Vector;
using OblaRo.Windows.Controls;
using MouseButton = System.Windows.Input.MouseButton;
using Brushes = System.Windows.Media.Brushes;
using Highlight = OblaRo.Drawing.Annotations.HighlightAnnotation;

namespace OblaRo.Controls;

public partial class CanvasControl : ViewControl<ICanvasViewModel>
{
    /// <summary>
    /// Changes to this property are forwarded by OnContentBackgroundChanged to the render element.
    /// The control's own Background stays transparent.
    /// </summary>
    public static readonly DependencyProperty ContentBackgroundProperty =
        DependencyProperty.Register(nameof(ContentBackground), typeof(Brush),
            typeof(CanvasControl),
            new FrameworkPropertyMetadata(null, OnContentBackgroundChanged));

    /// <summary>
    /// Only written through the ActiveContent setter, which keeps the render element in step with
    /// it.
    /// </summary>
    private ICanvasList? _activeContent;
    /// <summary>
    /// Read by OnMouseUp together with _mouseDownPoint to decide whether a right-button release is
    /// a click on the drawing that was pressed. OnMouseUp clears both fields in its finally block
    /// on every release.
    /// </summary>
    private CanvasDrawingVisual? _mouseDownContent;
    /// <summary>
    /// Compared with the release position mapped to screen, so it must hold a screen-space point.
    /// </summary>
    private Point? _mouseDownPoint;
    private Point? _mouseDoubleClickPotentialPoint;

    // If the user performs consecutive smart scroll interactions, we combine them each time so the user can 'undo'
    // the whole series of actions at once. This process is similar to how Office documents combine consecutive typing
    // into a single action.
    private PaneScrollInteraction? _smartScrollInteraction;

    // If the user begins a new mouse interaction (currently draw or area drag), we cancel any pending mouse
    // interactions such as the pending MouseUp callback following a RubberBand placement.
    private CancellationTokenSource? _mouseInteractionCts;

    /// <summary>
    /// Initializes a new instance of the <see cref="CanvasControl" /> class.
    /// </summary>
    public CanvasControl()
    {
        // A transparent brush, unlike a null one, is hit-testable in WPF, so the control receives
        // mouse events over areas with no drawing.
        Background = Brushes.Transparent;

        // The render element is added first; BindViewModel appends the indicator container after
        // it.
        RenderElement = new CanvasElement();
        Children.Add(RenderElement);

        // Removes the keyboard focus rectangle WPF would otherwise draw around the control.
        FocusVisualStyle = null;
    }

    public Brush? ContentBackground
    {
        get => (Brush?)GetValue(ContentBackgroundProperty);
        set => SetValue(ContentBackgroundProperty, value);
    }

    protected ICanvasList? ActiveContent
    {
        get => _activeContent;
        set
        {
            ICanvasList? oldValue = default;
            // When SetProperty reports no change, the setter stops here, so assigning the same
            // content again touches neither the render element nor listeners.
            if (!Notifier.SetProperty(ref _activeContent, value, out oldValue, true, nameof(ActiveContent)))
            {
                return;
            }

            // Invoke runs synchronously on the render element's dispatcher, so the setter can be
            // called from another thread and returns only after the render element holds the new
            // content.
            RenderElement.Dispatcher.Invoke(() => { RenderElement.ActiveContent = value; });
            // The notification is raised only after the render element has been updated.
            OnPropertyChanged(nameof(ActiveContent));
        }
    }

    protected CanvasContainerVisual? ActiveContainer
    {
        // Recomputed from ActiveContent on every read; null whenever no content is bound.
        get
        {
            ICanvasList? content = ActiveContent;
            if (content == null)
            {
                return null;
            }

            return content.GetCanvasVisual();
        }
    }

    /// <summary>
    /// Null when there is no canvas context; ToolSettings and ActiveTool chain on this and degrade
    /// to null or default.
    /// </summary>
    protected ICanvasSettings? CanvasSettings => CanvasContext?.Settings;

    protected CanvasToolSettings? ToolSettings => CanvasSettings?.ToolSettings;

    protected CanvasTool ActiveTool
    {
        // Without settings the getter yields default(CanvasTool) and the setter does nothing.
        get => CanvasSettings?.ToolSettings.Tool ?? default;
        set
        {
            CanvasToolSettings? toolSettings = ToolSettings;
            if (toolSettings != null)
            {
                toolSettings.Tool = value;
            }
        }
    }

    /// <summary>
    /// Comparing with false makes a missing ToolSettings count as "cannot add". It is also false
    /// while a placement is in progress (NewAnnotation set).
    /// </summary>
    protected bool CanAddAnnotation => ToolSettings?.IsSelectToolSelected == false && NewAnnotation == null;

    /// <summary>
    /// False when no view model is bound.
    /// </summary>
    protected bool IsInteractionEnabled => ViewModel?.IsInteractionEnabled ?? false;

    /// <summary>
    /// The annotation currently being placed. OnItemEdited ignores changes to it, so placement
    /// edits are not recorded as separate undo actions.
    /// </summary>
    protected Annotation? NewAnnotation { get; set; }

    private CanvasElement RenderElement { get; }

    private IndicatorContainer? Indicators { get; set; }

    /// <summary>
    /// Hit-test radius in canvas units. BindViewModel sets it only for interactive view models, and
    /// HandlePresentationSettingsChanged keeps it current; otherwise it stays zero.
    /// </summary>
    private float HitTolerance { get; set; }

    /// <summary>
    /// Maps control coordinates to canvas units. The canvas resolution rectangle is fitted into the
    /// control bounds to find where the canvas sits. The scale is canvas Size over that fitted
    /// size, and the translation cancels the fitted top-left. Example: fitted 960x540 at (0,60)
    /// with Size 1920x1080 gives scale (2,2) and translation (0,-120), so control point (480,330)
    /// maps to (960,540).
    /// </summary>
    public IScaleTranslateMatrix GetTransformToCanvas()
    {
        ICanvasContext? context = CanvasContext;
        Extent bounds = Bounds;

        // Identity is returned when there is nothing to fit, which also avoids dividing by an
        // empty fitted size.
        if (context == null || bounds.IsEmpty)
        {
            return ScaleTranslateMatrix.Identity;
        }

        SizeI resolution = context.Resolution;
        Size size = context.Size;

        var resolutionBounds = new Extent(resolution.ToSize());
        Extent fitBounds = resolutionBounds.FitWithinBounds(bounds, true);

        // The scale uses context.Size rather than the resolution, so canvas units follow Size even
        // when it differs from the pixel resolution.
        Vector scaleAtCanvas = size.ToVector() / (fitBounds.Size.ToVector());
        Vector translateAtCanvas = -fitBounds.TopLeft.ToVector() * scaleAtCanvas;

        return new ScaleTranslateMatrix(scaleAtCanvas, translateAtCanvas);
    }

    /// <summary>
    /// Returns the mouse position in the content's own units, or null when content is null. Callers
    /// that pass a known item use the null-forgiving operator on the result.
    /// </summary>
    protected WpfMouseAction? GetMouseAtContent(MouseEventArgs e, CanvasDrawing? content)
    {
        if (content == null)
        {
            return null;
        }

        // Chains control-to-canvas with the inverse of the content's ToCanvas transform, so one
        // matrix takes the mouse straight into item units.
        ScaleTranslateMatrix transformAtCanvas = GetTransformToCanvas().Apply(content.Transforms.ToCanvas.Inverse);
        return e.ToMouseAction(this, transformAtCanvas);
    }

    protected CanvasDrawingVisual? GetContentAtPoint(Point pointAtCanvas, Func<CanvasDrawingVisual, bool> predicate)
    {
        // Expanding the point by HitTolerance lets a press near a thin drawing, not only exactly
        // on it, hit that drawing.
        Extent areaAtCanvas = pointAtCanvas.Expand(HitTolerance);

        // Only the active canvas visual of the active container is searched. The result is null if
        // any link in that chain is missing or nothing satisfies the predicate.
        return ActiveContainer?.ActiveCanvasVisual?.GetVisualAt(areaAtCanvas, predicate);
    }

    /// <summary>
    /// Gives the topmost interactive content under the mouse, the mouse action in canvas units, and
    /// that position mapped to screen. With no context or an empty resolution it returns null,
    /// WpfMouseAction.None and the origin.
    /// </summary>
    protected CanvasDrawingVisual? GetContentAtMouse(MouseEventArgs e, out WpfMouseAction actionAtCanvas,
        out Point mouseAtScreen)
    {
        ICanvasContext? context = CanvasContext;
        if (context == null || context.Resolution.IsEmpty)
        {
            actionAtCanvas = WpfMouseAction.None;
            mouseAtScreen = Point.Origin;
            return null;
        }

        actionAtCanvas = e.ToMouseAction(this, GetTransformToCanvas());
        CanvasDrawingVisual? targetedContent = GetContentAtPoint(actionAtCanvas.Position, IsContentInteractive);
        // The boolean result is ignored. viewModel is assigned from ViewModel even when
        // interaction is disabled, so the screen mapping still uses its transform.
        TryGetViewModelForInteraction(out ICanvasViewModel? viewModel, out _);

        IScaleTranslateMatrix transformToScreen = viewModel?.TransformToScreen ?? ScaleTranslateMatrix.Identity;
        mouseAtScreen = actionAtCanvas.Position.Transform(transformToScreen);

        return targetedContent;
    }

    /// <summary>
    /// Adds two filters to the caller's predicate: the drawing must be interactive and must not
    /// already be in an interaction. This keeps a drawing that is mid-drag from being targeted
    /// again.
    /// </summary>
    protected CanvasDrawingVisual? GetInteractiveContentAtPoint(Point pointAtCanvas,
        Func<CanvasDrawingVisual, bool> predicate)
    {
        return GetContentAtPoint(pointAtCanvas,
            p => IsContentInteractive(p) && !p.Item.IsInteracting && predicate(p));
    }

    /// <inheritdoc />
    protected override void BindViewModel(ICanvasViewModel viewModel)
    {
        // Base binding runs before any of this control's subscriptions.
        base.BindViewModel(viewModel);

        ICanvasSettings settings = viewModel.CanvasContext.Settings;

        // Only interactive view models get hit tolerance, tool tracking and the indicator layer.
        // Otherwise the container is removed and Indicators set to null, which makes
        // TryGetViewModelForInteraction fail and blocks every placement.
        if (viewModel.IsInteractionEnabled)
        {
            HitTolerance = settings.HitTolerance;
            settings.ToolSettings.ToolChanged += HandleToolChanged;

            // The existing container is reused across rebinds. Removing the handler before adding
            // it keeps exactly one subscription when the same container is bound again.
            IndicatorContainer indicators = Indicators ?? new IndicatorContainer();
            indicators.IndicatorEdited -= HandleIndicatorEdited;
            indicators.IndicatorEdited += HandleIndicatorEdited;
            Indicators = indicators;
            indicators.ViewModel = viewModel;

            // A container still in Children from an earlier bind is not added a second time.
            if (indicators.Parent == null)
            {
                Children.Add(indicators);
            }
        }
        else
        {
            IndicatorContainer? indicators = Indicators;
            Indicators = null;
            if (indicators != null)
            {
                Children.Remove(indicators);
            }
        }

        // These subscriptions are made whether or not interaction is enabled.
        settings.PropertyChanged += HandlePresentationSettingsChanged;
        viewModel.ContentChanged += HandleContentChanged;
        viewModel.UndoService.Changed += UndoService_Changed;

        // Assigning the content pushes it to the render element before the container is refreshed
        // and the cursor matched to the current tool.
        ActiveContent = viewModel.Content;
        ActiveContainer?.RefreshContent(false);
        UpdateCursor();
    }

    /// <inheritdoc />
    protected override void UnbindViewModel(ICanvasViewModel viewModel)
    {
        base.UnbindViewModel(viewModel);

        // Detaches the content, settings and tool-change handlers, so the old view model no longer
        // drives this control.
        viewModel.ContentChanged -= HandleContentChanged;

        ICanvasSettings canvasSettings = viewModel.CanvasContext.Settings;
        canvasSettings.PropertyChanged -= HandlePresentationSettingsChanged;
        canvasSettings.ToolSettings.ToolChanged -= HandleToolChanged;
    }

    /// <inheritdoc />
    protected override void OnMouseUp(MouseButtonEventArgs e)
    {
        try
        {
            // The mask tests bits 0x20 and 0x40, so both drag-extent and draw modes match, with or
            // without the rubber-band bit. Releasing the left or right button in those modes
            // cancels any pending mouse interaction and drops its token source.
            if ((GetCurrentPlacementMode() & (PlacementMode.DragExtent | PlacementMode.Draw)) != 0 &&
                e.ChangedButton.EqualsAny(MouseButton.Left, MouseButton.Right))
            {
                _mouseInteractionCts?.Cancel();
                _mouseInteractionCts?.Dispose();
                _mouseInteractionCts = null;
            }

            // The remaining context-menu handling runs only when interaction is enabled and
            // indicators exist.
            if (!TryGetViewModelForInteraction(out ICanvasViewModel? viewModel, out _))
            {
                return;
            }

            CanvasDrawingVisual? targetedContent =
                GetContentAtMouse(e, out WpfMouseAction actionAtCanvas, out Point mouseAtScreen);

            // If the left button is still held, for instance when right is released during a left
            // drag, the menu is skipped. The finally block still clears the press state.
            if (actionAtCanvas.IsLeftButtonDown)
            {
                return;
            }

            bool isRightMouse = (e.ChangedButton == MouseButton.Right);
            // A context click needs the right button released over the same drawing it was pressed
            // on, within 12 screen units of the press. Example: press at (100,100), release at
            // (108,106) is 10 away and counts; release at (110,110) is about 14.1 away and does
            // not.
            bool isSelectionClick = (targetedContent != null && isRightMouse && _mouseDownContent == targetedContent);
            bool isSelectionClickPosition =
                (isRightMouse && _mouseDownPoint != null && (mouseAtScreen - _mouseDownPoint).Value.Length <= 12f);
            using (viewModel.ContextualContent.BeginNotifySynchronizationScope(false))
            {
                // Any release that is not such a context click clears the contextual content, so
                // an old right-click target does not carry over to a later menu.
                if (!actionAtCanvas.IsAnyButtonDown && isSelectionClick && isSelectionClickPosition)
                {
                    viewModel.ContextualContent.SetItems(targetedContent!.Item);
                }
                else
                {
                    viewModel.ContextualContent.Clear();
                }
            }

            // The right-click target opens the view model's contextual menu on it.
            if (viewModel.ContextualContent.Count > 0)
            {
                viewModel.ContextualMenuModel.ShowContextualMenu(this);
            }
        }
        finally
        {
            // Runs on every path, including the early returns, so each press starts from a clean
            // state; the base handler is called last.
            _mouseDownContent = null;
            _mouseDownPoint = null;
            base.OnMouseUp(e);
        }
    }

    /// <inheritdoc />
    protected override void OnLoaded()
    {
        base.OnLoaded();

        // OnUnloaded removes this handler, so alternating load and unload keeps a single
        // subscription.
        IsVisibleChanged += HandleVisibleChanged;
        // The cursor is resolved with TryFindResource, which searches upward from the element's
        // place in the tree, so it is refreshed once the control is loaded.
        UpdateCursor();
    }

    /// <inheritdoc />
    protected override void OnUnloaded()
    {
        IsVisibleChanged -= HandleVisibleChanged;
        base.OnUnloaded();
    }

    /// <summary>
    /// Called when a tool begins a new interaction. If true is returned, tool interaction continues into our own
    /// mouse down/move/up callbacks on our own mouse up/down callbacks. The scope of those interactions depends on
    /// the current tool.
    /// </summary>
    /// <param name="token">A token that will be canceled when the input device releases interaction lock de.g. due to
    /// window focus being lost.</param>
    protected async Task<bool> OnToolMouseDown(CanvasTool tool, Point pointAtCanvas,
        CanvasDrawingVisual? annotatedVisual, CancellationToken token)
    {
        // The switch uses the tool argument, but the Placement branch then consults ActiveTool and
        // the placement mode to choose what to place.
        switch (tool)
        {
            case CanvasTool.Placement:

                // Placement needs a target visual, an interactive view model and the indicator
                // layer; without them the press is not handled.
                if (annotatedVisual == null ||
                    !TryGetViewModelForInteraction(out ICanvasViewModel? viewModel, out IndicatorContainer? indicators))
                {
                    return false;
                }

                // Read before any await, because the mode depends on whether Ctrl is held at the
                // moment of the press.
                PlacementMode placementMode = GetCurrentPlacementMode();

                using (AsyncLifetime lifetime = new(viewModel))
                {
                    annotatedVisual.Item.EnhanceChecked(CanvasContext);
                    // Hover indicators are cleared before a placement starts.
                    await indicators.ClearHovered();

                    // Order matters. The zoom tools and a Ctrl rubber band win over visualization
                    // and text placement, those over continuing a click-to-add line, and that over
                    // placing the active tool's annotation.
                    if ((ActiveTool is CanvasTool.Zoom or CanvasTool.CropZoom ||
                         placementMode == PlacementMode.ClickToAddRubberBand) &&
                        TryGetBoundsAtVisual(out Extent? areaAtVisual))
                    {
                        // Returns true whether or not the zoom rectangle is kept, so the press
                        // counts as handled either way.
                        await BeginZoomPlacement(areaAtVisual.Value, annotatedVisual, token);
                        return true;
                    }

                    if (ActiveTool.IsVisualizationCreationTool() && TryGetBoundsAtVisual(out areaAtVisual))
                    {
                        // The visualization type comes from the highlight settings and defaults to
                        // Standard. GraphX uses the graph settings; every other type uses the wave
                        // settings.
                        VisualizationType visualizationType =
                            ToolSettings?.HighlightSettings.VisualizationType ?? VisualizationType.Standard;
                        VisualizationSettings settings = visualizationType == VisualizationType.GraphX
                            ? CanvasSettings!.GraphSettings
                            : CanvasSettings!.WaveSettings;

                        // Only a Wave visualization whose wave type is Line places its annotation
                        // with the fill removed.
                        bool clearFill = visualizationType == VisualizationType.Wave &&
                                         settings.WaveType == OblaRo.Models.WaveType.Line;
                        switch (visualizationType)
                        {
                            case VisualizationType.Wave:
                                await BeginAnnotationPlacement<WaveAnnotation>(settings, clearFill, areaAtVisual.Value,
                                    annotatedVisual, token);
                                return true;
                            case VisualizationType.GraphX:
                                await BeginAnnotationPlacement<GraphAnnotation>(settings, false, areaAtVisual.Value,
                                    annotatedVisual, token);
                                return true;
                            // Standard and any other type place a Highlight annotation.
                            default:
                                await BeginAnnotationPlacement<Highlight>(settings, clearFill, areaAtVisual.Value,
                                    annotatedVisual, token);
                                return true;
                        }
                    }

                    if (ActiveTool == CanvasTool.Text && TryGetBoundsAtVisual(out areaAtVisual))
                    {
                        // Text placement finishes synchronously, and the press is reported as
                        // handled regardless of its result.
                        BeginTextAnnotationPlacement(areaAtVisual.Value, annotatedVisual, token);
                        return true;
                    }

                    // While a click-to-add annotation that can be a line is already being placed,
                    // the press is consumed without starting a new placement.
                    if (NewAnnotation != null && placementMode == PlacementMode.ClickToAdd &&
                        NewAnnotation.CanHaveShape(Shape.Line))
                    {
                        return true;
                    }

                    if (TryGetBoundsAtVisual(out areaAtVisual))
                    {
                        // Every other placement tool goes through BeginToolAnnotationPlacement,
                        // and its result becomes the result of the press.
                        return await BeginToolAnnotationPlacement(areaAtVisual.Value, annotatedVisual, token);
                    }
                }

                // Reached when the press area around the point is empty, so the press is not
                // handled.
                break;

            case CanvasTool.Pan:
            {
                // Pan looks for two targets: a drawing the user may pan and a MediaPane. If the
                // pannable drawing is itself a MediaPane, both refer to the same visual.
                CanvasDrawingVisual? targetContent = GetInteractiveContentAtPoint(pointAtCanvas, p => p.Item.CanUserPan);
                CanvasDrawingVisual? mediaPane = targetContent;
                if (mediaPane?.Item is not MediaPane)
                {
                    mediaPane = GetInteractiveContentAtPoint(pointAtCanvas, p => p.Item is MediaPane);
                }

                if (targetContent == null && mediaPane == null)
                {
                    // Nothing to do
                    return false;
                }

                // Defaults to true, so a press that found only a media pane still reports success.
                bool panResult = true;
                if (targetContent != null)
                {
                    panResult = await BeginPan(pointAtCanvas, targetContent);
                }

                if (mediaPane != null)
                {
                    await BeginSmartScroll(default, default, mediaPane);
                }

                return panResult;
            }

            case CanvasTool.TimelinePan:
            {
                // CanUserSelect only preselects the target; BeginTimelineScroll also requires a
                // TimelineDrawing and rejects anything else.
                CanvasDrawingVisual? targetContent =
                    GetInteractiveContentAtPoint(pointAtCanvas, p => p.Item.CanUserSelect);
                if (targetContent == null)
                {
                    // Nothing to do
                    return false;
                }

                return await BeginTimelineScroll(pointAtCanvas, targetContent);
            }

            case CanvasTool.CountdownText:
            case CanvasTool.ScrollingText:
            {
                // BeginTextScroll accepts only ScrollingTextDrawing items, whichever of the two
                // text tools is active.
                CanvasDrawingVisual? targetContent =
                    GetInteractiveContentAtPoint(pointAtCanvas, p => p.Item.CanUserSelect);
                if (targetContent == null)
                {
                    // Nothing to do
                    return false;
                }

                return await BeginTextScroll(pointAtCanvas, targetContent);
            }
            case CanvasTool.Split:
            {
                // The split drag works on any selectable drawing under the press point.
                CanvasDrawingVisual? targetContent =
                    GetInteractiveContentAtPoint(pointAtCanvas, p => p.Item.CanUserSelect);
                if (targetContent == null)
                {
                    // Nothing to do
                    return false;
                }

                return await BeginSplitScroll(pointAtCanvas, targetContent);
            }
            case CanvasTool.Select:
            {
                // The topmost drawing the user can select becomes the selection (a press on empty
                // space clears it), and a movable one follows the mouse until the release.
                CanvasDrawingVisual? targetContent =
                    GetInteractiveContentAtPoint(pointAtCanvas, p => p.Item.CanUserSelect);
                // Without a bound view model there is no selection to change, so the press is not
                // handled.
                if (!TryGetViewModel(out ICanvasViewModel? selectingViewModel))
                {
                    return false;
                }

                if (targetContent == null)
                {
                    selectingViewModel.SelectedContent.Clear();
                    return false;
                }

                selectingViewModel.SelectedContent.SetItems(targetContent.Item);
                // A selectable but non-draggable item is selected and the method returns false
                // without starting a drag.
                return targetContent.Item.CanUserDrag && await BeginDrag(pointAtCanvas, targetContent);
            }
        }

        // Tools not listed above, and placements that found no bounds, leave the press unhandled.
        return false;

        // A placement starts as the hit-test area around the press point, in the annotated
        // visual's own units; false when that area is empty (no hit tolerance).
        bool TryGetBoundsAtVisual(out Extent? areaAtVisual)
        {
            Extent areaAtCanvas = pointAtCanvas.Expand(HitTolerance);
            // Only reached from the Placement branch, after annotatedVisual has been checked for
            // null.
            areaAtVisual = areaAtCanvas.Transform(annotatedVisual!.Item.Transforms.ToCanvas.Inverse);
            return !areaAtVisual.Value.IsEmpty;
        }
    }

    /// <summary>
    /// Moves a drawing with the mouse until the button is released. It returns true on release and
    /// false if the item leaves its canvas, is already interacting, or the wait is cancelled.
    /// </summary>
    private async Task<bool> BeginDrag(Point pointAtCanvas, CanvasDrawingVisual visual)
    {
        try
        {
            CanvasDrawing? item = visual.Item;
            // An item that is already in an interaction is not given a second one.
            if (item.IsInteracting)
            {
                return false;
            }

            // Completed with true by the mouse-up handler, or with false when the item loses its
            // canvas. Awaiting it keeps the method suspended for the whole drag while the local
            // handlers run on each event.
            TaskCompletionSource<bool> tcs = new();
            // The reference point is kept in item units, so each delta is in the units Translate
            // works in.
            Point previousAtItem = GetMouseAtContent(this, item, pointAtCanvas)!.Position;
            MoveInteraction? action = item.BeginInteraction<MoveInteraction>(visual.CanvasContext);
            bool moved = false;

            void HandleMouseMove(object s, MouseEventArgs e)
            {
                _ = item.Canvas;
                // If the item is removed from its canvas mid-drag, the drag ends with false and
                // the finally block still ends the interaction.
                if (item.Canvas == null)
                {
                    tcs.TrySetResult(false);
                    return;
                }

                WpfMouseAction mouseAtItem = GetMouseAtContent(e, item)!;
                Point currentAtItem = mouseAtItem.Position;

                Vector delta = currentAtItem - previousAtItem;
                Extent bounds = item.Bounds;
                // Translate takes the delta by reference and may change it before returning.
                if (action.Translate(ref delta))
                {
                    moved = true;
                    // cancel snap if it would seem to allow the visual to move off the visible screen
                    if (bounds.IsEquivalent(item.Bounds))
                    {
                        // Subtracting the returned delta from the reference point means the next
                        // move event measures against this adjusted point instead of the raw mouse
                        // position.
                        currentAtItem -= delta;
                    }

                    // The reference point advances only when Translate succeeds, so rejected
                    // motion adds up. Example: moves of 3 and 4 units that are both rejected reach
                    // the next call as a single delta of 7.
                    previousAtItem = currentAtItem;
                }
            }

            void HandleMouseUp(object s, MouseEventArgs e)
            {
                tcs.TrySetResult(true);
            }

            MouseMove += HandleMouseMove;
            MouseUp += HandleMouseUp;
            try
            {
                return await tcs.Task;
            }
            finally
            {
                // Handlers are detached and the interaction ended on every exit, including
                // cancellation, so no stale handler moves the item later.
                MouseMove -= HandleMouseMove;
                MouseUp -= HandleMouseUp;
                // A drag that moved the item is recorded for undo; a plain press records nothing.
                CanvasChange change = action.End();
                if (moved)
                {
                    // Recorded under the item's display name as a selection-indicator edit.
                    OnItemEdited(change, UserActionType.SelectionIndicatorEdited, item.DisplayName);
                }
            }
        }
        catch (TaskCanceledException)
        {
            // Cancellation while awaiting counts as an unhandled press.
            return false;
        }
    }

    /// <summary>
    /// Same pattern as BeginDrag, but it pans the item's content with PanInteraction and shows a
    /// closed-hand cursor for the duration.
    /// </summary>
    private async Task<bool> BeginPan(Point pointAtCanvas, CanvasDrawingVisual visual)
    {
        try
        {
            CanvasDrawing? item = visual.Item;
            if (item.IsInteracting)
            {
                return false;
            }

            TaskCompletionSource<bool> tcs = new();
            Point previousAtItem = GetMouseAtContent(this, item, pointAtCanvas)!.Position;
            PanInteraction? action = item.BeginInteraction(new PanInteraction(), visual.CanvasContext);

            // The previous cursor is saved so the finally block can restore it.
            Cursor? handCursor = GetHandCursor(true);
            Cursor? prevCursor = Cursor;
            Cursor = handCursor;

            void HandleMouseMove(object s, MouseEventArgs e)
            {
                _ = item.Canvas;
                if (item.Canvas == null)
                {
                    tcs.TrySetResult(false);
                    return;
                }

                WpfMouseAction mouseAtItem = GetMouseAtContent(e, item)!;
                Point currentAtItem = mouseAtItem.Position;

                Vector delta = currentAtItem - previousAtItem;
                // On success the reference point becomes the mouse position less whatever delta
                // Pan leaves in the variable.
                if (action.Pan(ref delta))
                {
                    currentAtItem -= delta;
                    previousAtItem = currentAtItem;
                }
            }

            void HandleMouseUp(object s, MouseEventArgs e)
            {
                tcs.TrySetResult(true);
            }

            MouseMove += HandleMouseMove;
            MouseUp += HandleMouseUp;
            try
            {
                return await tcs.Task;
            }
            finally
            {
                MouseMove -= HandleMouseMove;
                MouseUp -= HandleMouseUp;
                // The cursor is restored before the interaction ends, even if the pan was
                // cancelled.
                Cursor = prevCursor;
                action.End();
            }
        }
        catch (TaskCanceledException)
        {
            return false;
        }
    }

    /// <summary>
    /// Pans a timeline drawing while the mouse is dragged. Unlike BeginPan, the delta is previous
    /// minus current, so dragging right by 20 units passes (-20,0) to Pan.
    /// </summary>
    private async Task<bool> BeginTimelineScroll(Point pointAtCanvas, CanvasDrawingVisual visual)
    {
        try
        {
            // Only an idle TimelineDrawing qualifies, and only with a bound view model that has
            // content.
            if (visual.Item is not TimelineDrawing item || item.IsInteracting ||
                !TryGetViewModel(out ICanvasViewModel? viewModel) || viewModel.Content is not { } canvasList)
            {
                return false;
            }

            if (item == null)
            {
                throw Guard.UnexpectedNullValue(nameof(item));
            }

            if (visual == null)
            {
                throw Guard.UnexpectedNullValue(nameof(visual));
            }

            TaskCompletionSource<bool> tcs = new();
            Point previousAtItem = GetMouseAtContent(this, item, pointAtCanvas)!.Position;
            PanTimelineInteraction? action = item.BeginInteraction(new PanTimelineInteraction(), visual.CanvasContext);

            void HandleMouseMove(object s, MouseEventArgs e)
            {
                _ = item.Canvas;
                if (item.Canvas == null)
                {
                    tcs.TrySetResult(false);
                    return;
                }

                WpfMouseAction mouseAtItem = GetMouseAtContent(e, item)!;
                Point currentAtItem = mouseAtItem.Position;

                Vector at = previousAtItem - currentAtItem;
                // The reference point advances only when Pan accepts the delta, so rejected motion
                // carries into the next event.
                if (action.Pan(ref at))
                {
                    previousAtItem = currentAtItem;
                }
            }

            void HandleMouseUp(object s, MouseEventArgs e)
            {
                tcs.TrySetResult(true);
            }

            MouseMove += HandleMouseMove;
            MouseUp += HandleMouseUp;
            // The hand cursor is shown only after the handlers are attached; the finally block
            // restores it first.
            Cursor? handCursor = GetHandCursor(true);
            Cursor? prevCursor = Cursor;
            Cursor = handCursor;

            try
            {
                return await tcs.Task;
            }
            finally
            {
                Cursor = prevCursor;
                MouseMove -= HandleMouseMove;
                MouseUp -= HandleMouseUp;
                action.End();
            }
        }
        catch (TaskCanceledException)
        {
            return false;
        }
    }

    /// <summary>
    /// One-shot wheel zoom of a timeline: it begins a zoom interaction, applies it around the
    /// pointer in item units, and ends it straight away. It returns a completed task so it matches
    /// its asynchronous siblings.
    /// </summary>
    private Task<bool> BeginTimelineZoom(Point pointAtCanvas, Vector scrollDeltaAtCanvas, CanvasDrawingVisual visual)
    {
        if (visual.Item is not TimelineDrawing item || item.IsInteracting ||
            !TryGetViewModel(out ICanvasViewModel? viewModel) || viewModel.Content is not { } canvasList)
        {
            return Task.FromResult(false);
        }

        Guard.IsNotNull(item, nameof(item));
        Guard.IsNotNull(visual, nameof(visual));

        Point pointAtItem = pointAtCanvas.Transform(item.Transforms.ToCanvas.Inverse);

        ZoomTimelineInteraction? action = item.BeginInteraction<ZoomTimelineInteraction>(visual.CanvasContext);
        Vector scrollDeltaAtItem = scrollDeltaAtCanvas.Transform(item.Transforms.ToCanvas.Inverse);
        // Only the vertical component of the wheel delta, in item units, drives the zoom.
        float delta = scrollDeltaAtItem.Y;
        bool actionResult = action.Zoom(delta, pointAtItem);

        // End is called before the result is checked, so the interaction never stays open after a
        // rejected zoom.
        CanvasChange zoomResult = action.End();

        if (!actionResult)
        {
            return Task.FromResult(false);
        }

        // If the undo service does not accept the change as a continuation of its last action, it
        // is recorded as a new TimelineZoom action.
        if (!viewModel.UndoService.TryAppendToLastAction(() => zoomResult.ApplyInitial(canvasList),
                () => zoomResult.ApplyFinal(canvasList), UserActionType.TimelineZoom))
        {
            OnItemEdited(zoomResult, UserActionType.TimelineZoom);
        }

        return Task.FromResult(true);
    }

    /// <summary>
    /// Drag-scrolls a scrolling or countdown text drawing. The interaction uses the duration from
    /// the matching tool settings, and the delta follows the mouse direction (current minus
    /// previous).
    /// </summary>
    private async Task<bool> BeginTextScroll(Point pointAtCanvas, CanvasDrawingVisual visual)
    {
        try
        {
            // Canvas settings are also required here, because the duration comes from them.
            if (visual.Item is not ScrollingTextDrawing item || item.IsInteracting ||
                !TryGetViewModel(out ICanvasViewModel? viewModel) || viewModel.Content is not { } canvasList ||
                CanvasSettings is not { } settings)
            {
                return false;
            }

            if (item == null)
            {
                throw Guard.UnexpectedNullValue(nameof(item));
            }

            if (visual == null)
            {
                throw Guard.UnexpectedNullValue(nameof(visual));
            }

            // Countdown-styled text takes its duration from the countdown settings; any other
            // style uses the scrolling-text settings.
            BehavioralTextSettings textSettings = item.Style is CountdownTextStyle
                ? settings.ToolSettings.CountdownTextSettings
                : settings.ToolSettings.ScrollingTextSettings;

            TaskCompletionSource<bool> tcs = new();
            Point previousAtItem = GetMouseAtContent(this, item, pointAtCanvas)!.Position;
            PanTextInteraction? action =
                item.BeginInteraction(new PanTextInteraction(textSettings.GetDuration()), visual.CanvasContext);

            void HandleMouseMove(object s, MouseEventArgs e)
            {
                _ = item.Canvas;
                if (item.Canvas == null)
                {
                    tcs.TrySetResult(false);
                    return;
                }

                WpfMouseAction mouseAtItem = GetMouseAtContent(e, item)!;
                Point currentAtItem = mouseAtItem.Position;

                Vector delta = currentAtItem - previousAtItem;
                // The reference point advances only when Pan accepts the delta.
                if (action.Pan(ref delta))
                {
                    previousAtItem = currentAtItem;
                }
            }

            void HandleMouseUp(object s, MouseEventArgs e)
            {
                tcs.TrySetResult(true);
            }

            MouseMove += HandleMouseMove;
            MouseUp += HandleMouseUp;
            Cursor? handCursor = GetHandCursor(true);
            Cursor? prevCursor = Cursor;
            Cursor = handCursor;

            try
            {
                return await tcs.Task;
            }
            finally
            {
                Cursor = prevCursor;
                MouseMove -= HandleMouseMove;
                MouseUp -= HandleMouseUp;
                action.End();
            }
        }
        catch (TaskCanceledException)
        {
            return false;
        }
    }

    /// <summary>
    /// Wheel version of the text scroll. It transforms the wheel delta into item units, applies it
    /// once, and records the result as MoveText.
    /// </summary>
    private Task<bool> BeginTextScroll(Point pointAtCanvas, Vector scrollDeltaAtCanvas, CanvasDrawingVisual visual)
    {
        if (visual.Item is not ScrollingTextDrawing item || item.IsInteracting ||
            !TryGetViewModel(out ICanvasViewModel? viewModel) || viewModel.Content is not { } canvasList)
        {
            return Task.FromResult(false);
        }

        Guard.IsNotNull(item, nameof(item));
        Guard.IsNotNull(visual, nameof(visual));

        // Created with the generic overload, so unlike the drag version no duration is passed.
        PanTextInteraction? action = item.BeginInteraction<PanTextInteraction>(visual.CanvasContext);
        Vector scrollDeltaAtItem = scrollDeltaAtCanvas.Transform(item.Transforms.ToCanvas.Inverse);
        // The scroll counts only when Pan succeeds and leaves a non-zero delta in the variable;
        // otherwise nothing is recorded.
        bool actionResult = action.Pan(ref scrollDeltaAtItem) && !scrollDeltaAtItem.IsEquivalentToZeroVector();

        CanvasChange panResult = action.End();

        if (!actionResult)
        {
            return Task.FromResult(false);
        }

        if (!viewModel.UndoService.TryAppendToLastAction(() => panResult.ApplyInitial(canvasList),
                () => panResult.ApplyFinal(canvasList), UserActionType.MoveText))
        {
            OnItemEdited(panResult, UserActionType.MoveText);
        }

        return Task.FromResult(true);
    }

    /// <summary>
    /// Drags a pane inside its split. Mouse positions are taken in the item's canvas units, and
    /// each move delta is converted into the item's own units before scrolling.
    /// </summary>
    private async Task<bool> BeginSplitScroll(Point pointAtCanvas, CanvasDrawingVisual visual)
    {
        try
        {
            CanvasDrawing item = visual.Item;
            if (item.IsInteracting)
            {
                return false;
            }

            TaskCompletionSource<bool> tcs = new();
            // The reference point is measured against the item's canvas rather than the item, so
            // it is unaffected by the pane's own movement.
            Point previousAtCanvas = GetMouseAtContent(this, item.Canvas, pointAtCanvas)!.Position;

            PaneScrollInteraction? action = item.BeginInteraction(new PaneScrollInteraction(), visual.CanvasContext);

            void HandleMouseMove(object s, MouseEventArgs e)
            {
                _ = item.Canvas;
                if (item.Canvas == null)
                {
                    tcs.TrySetResult(false);
                    return;
                }

                WpfMouseAction mouseAtCanvas = GetMouseAtContent(e, item.Canvas)!;
                Point currentAtCanvas = mouseAtCanvas.Position;

                Vector deltaAtCanvas = currentAtCanvas - previousAtCanvas;
                // The canvas-space delta is mapped through the inverse of the item's ToCanvas
                // transform, giving Scroll a delta in item units.
                Vector delta = deltaAtCanvas.Transform(item.Transforms.ToCanvas.Inverse);
                if (action.Scroll(ref delta, false))
                {
                    previousAtCanvas = currentAtCanvas;
                }
            }

            void HandleMouseUp(object s, MouseEventArgs e)
            {
                tcs.TrySetResult(true);
            }

            MouseMove += HandleMouseMove;
            MouseUp += HandleMouseUp;

            try
            {
                return await tcs.Task;
            }
            finally
            {
                MouseMove -= HandleMouseMove;
                MouseUp -= HandleMouseUp;

                // Ending and undo recording happen in the finally block, so even a drag ended by
                // the item leaving its canvas is recorded as MovePaneVertically.
                CanvasChange panResult = action.End();
                // Assumes the view model and its content are still bound when the drag ends.
                ICanvasList canvasList = ViewModel!.Content!;

                if (!ViewModel.UndoService.TryAppendToLastAction(() => panResult.ApplyInitial(canvasList),
                        () => panResult.ApplyFinal(canvasList), UserActionType.MovePaneVertically))
                {
                    OnItemEdited(panResult, UserActionType.MovePaneVertically);
                }
            }
        }
        catch (TaskCanceledException)
        {
            return false;
        }
    }

    /// <summary>
    /// Wheel scroll over a media pane. It pans the pane's media while the media overflows the pane
    /// in the direction of travel; otherwise it scrolls the pane within its split.
    /// </summary>
    private Task<bool> BeginSmartScroll(Point pointAtCanvas, Vector scrollDeltaAtCanvas, CanvasDrawingVisual visual)
    {
        CanvasDrawing item = visual.Item;
        // A zero wheel delta, or an item already interacting, does nothing.
        if (item.IsInteracting || scrollDeltaAtCanvas.IsEquivalentToZeroVector())
        {
            return Task.FromResult(false);
        }

        // If targeted item is not a MediaPane, attempt to retarget to another MediaPane within a split
        if (item is not MediaPane mediaPane)
        {
            CanvasDrawingVisual? paneVisual = GetInteractiveContentAtPoint(pointAtCanvas,
                p => p.Item is MediaPane);
            if (paneVisual == null)
            {
                return Task.FromResult(false);
            }

            visual = paneVisual;
            mediaPane = (MediaPane)paneVisual.Item;
        }

        // From here on the item is always a MediaPane.
        item = mediaPane;

        Guard.IsNotNull(item, nameof(item));
        Guard.IsNotNull(visual, nameof(visual));

        // Panes with a SplitLayout are not smart-scrolled.
        if (mediaPane.Layout is SplitLayout)
        {
            return Task.FromResult(false);
        }

        // Requires the active media's source record to have a parent with more than one child. A
        // missing link anywhere in that chain counts as one child, so the scroll is refused.
        if ((mediaPane.ActiveMedia?.RecordSet.MediaSourceRecord?.Parent?.ChildCount ?? 1) == 1)
        {
            return Task.FromResult(false);
        }

        MediaDrawing? media = mediaPane?.ActiveMedia;
        if (media == null)
        {
            return Task.FromResult(false);
        }

        if (!TryGetViewModel(out ICanvasViewModel? viewModel) || viewModel.Content is not { } canvasList)
        {
            return Task.FromResult(false);
        }

        // Scroll the pane within the split
        Vector scrollDeltaAtItem = scrollDeltaAtCanvas.Transform(mediaPane.Transforms.ToCanvas.Inverse);
        // Direction comes from the sign of the vertical delta in pane units; a zero vertical delta
        // sets neither flag.
        bool observerWillMoveUp = scrollDeltaAtItem.Y < 0;
        bool observerWillMoveDown = scrollDeltaAtItem.Y > 0;
        Extent mediaBoundsAtCanvas = media.Bounds.Transform(media.Transforms.ToCanvas);
        Extent paneBoundsAtCanvas = mediaPane.Bounds.Transform(mediaPane.Transforms.ToCanvas);
        Extent splitBounds =
            mediaPane.Parent!.Bounds.Transform(mediaPane.Parent.Transforms.ToCanvas);
        // The media counts as overflowing only when the pane fills its parent's bounds exactly.
        bool isCurrentSplit = paneBoundsAtCanvas.IsEquivalent(splitBounds);
        bool observerIsBelowMedia = isCurrentSplit && mediaBoundsAtCanvas.Bottom > paneBoundsAtCanvas.Bottom;
        bool observerIsAboveMedia = isCurrentSplit && mediaBoundsAtCanvas.Top < paneBoundsAtCanvas.Top;

        // Example: scrolling up (negative Y) while the media's bottom lies below the pane's bottom
        // pans the media first. The split is scrolled only once the media no longer overflows that
        // way or the pan changes nothing.
        if ((observerWillMoveUp && observerIsBelowMedia) || (observerWillMoveDown && observerIsAboveMedia))
        {
            PanInteraction? action = media.BeginInteraction<PanInteraction>(visual.CanvasContext);
            Vector at = scrollDeltaAtItem;
            bool actionResult = action.Pan(ref at) && !at.IsEquivalentToZeroVector();
            CanvasChange panResult = action.End();
            if (actionResult)
            {
                if (!viewModel.UndoService.TryAppendToLastAction(() => panResult.ApplyInitial(canvasList),
                        () => panResult.ApplyFinal(canvasList), UserActionType.PanMedia))
                {
                    OnItemEdited(panResult, UserActionType.PanMedia);
                }

                return Task.FromResult(true);
            }
        }

        // The same interaction object is reused across wheel events until UndoService_Changed
        // drops it. Each call ends it before returning, so it must be inactive here.
        _smartScrollInteraction ??= new PaneScrollInteraction();
        PaneScrollInteraction action2 = _smartScrollInteraction;
        if (action2.IsActive)
        {
            Guard.ThrowUnexpected();
        }

        item.BeginInteraction(action2, visual.CanvasContext);
        Vector scrollDelta = scrollDeltaAtItem;
        // This path returns true and records a ScrollPane change for every call that reaches it.
        action2.Scroll(ref scrollDelta, true);
        CanvasChange scrollResult = action2.End();

        if (!viewModel.UndoService.TryAppendToLastAction(() => scrollResult.ApplyInitial(canvasList),
                () => scrollResult.ApplyFinal(canvasList), UserActionType.ScrollPane))
        {
            OnItemEdited(scrollResult, UserActionType.ScrollPane);
        }

        return Task.FromResult(true);
    }

    /// <summary>
    /// Places a zoom rectangle on a zoomable drawing with a rubber-band indicator, waits for the
    /// edit to finish, and hands the result to EndPlacement with the zoom minimum size.
    /// </summary>
    private async Task<bool> BeginZoomPlacement(Extent boundsAtVisual, CanvasDrawingVisual visual,
        CancellationToken token)
    {
        if (!TryGetViewModelForInteraction(out ICanvasViewModel? viewModel, out IndicatorContainer? indicators))
        {
            return false;
        }

        if (!visual.Item.CanUserZoom)
        {
            return false;
        }

        // Asks for a closed shape, so drag modes yield a rectangle and draw or click modes a
        // polygon. With no placement mode this throws OperationCanceledException.
        Shape placementShape = GetPlacementShape(true, default, default, token);
        placementShape.FitWithinBounds(boundsAtVisual);

        Log.Info($"Begin zoom placement at {boundsAtVisual.Center}");

        RubberBandIndicator indicator = await indicators.SetRubberBand(placementShape, visual.Item.Transforms);
        // The rubber band is kept within the layout bounds and added under the target visual so it
        // is drawn with it.
        indicator.Target.Item.IsConstrainedToLayoutBounds = true;
        visual.Children.Add(indicator.Target);

        // If the placement is cancelled or cannot start, CancelPlacement runs and the press
        // reports false.
        if (!await ContinuePlacement(indicator, token))
        {
            CancelPlacement();
            return false;
        }

        Size minSize = CanvasSettings!.MinZoomSize;
        return EndPlacement(indicator, default, minSize, visual, token);
    }

    /// <summary>
    /// Convenience overload that places the annotation with its fill kept.
    /// </summary>
    private Task<bool> BeginAnnotationPlacement<TAnnotation>(AnnotationSettings settings, Extent boundsAtVisual,
        CanvasDrawingVisual annotatedVisual, CancellationToken token) where TAnnotation : Annotation, new()
    {
        return BeginAnnotationPlacement<TAnnotation>(settings, false, boundsAtVisual, annotatedVisual, token);
    }

    /// <summary>
    /// Creates an annotation of the requested type under the target drawing, shapes and styles it
    /// from the press area and the settings, then lets the user finish it through an indicator. The
    /// result of EndPlacement is returned.
    /// </summary>
    private async Task<bool> BeginAnnotationPlacement<TAnnotation>(AnnotationSettings settings, bool clearFill,
        Extent boundsAtVisual, CanvasDrawingVisual annotatedVisual, CancellationToken token)
        where TAnnotation : Annotation, new()
    {
        if (!TryGetViewModelForInteraction(out ICanvasViewModel? viewModel, out IndicatorContainer? indicators))
        {
            return false;
        }

        // A token that is already cancelled throws here, before any annotation is created.
        token.ThrowIfCancellationRequested();

        AnnotatedDrawing? annotated = annotatedVisual.Item as AnnotatedDrawing;
        // Throws if the target is not an AnnotatedDrawing; a target that cannot take child
        // annotations only returns false.
        Guard.IsNotNull(annotated, nameof(annotated));
        if (!annotated.CanHaveChildAnnotations)
        {
            return false;
        }

        var annotation = annotated.CreateChild<TAnnotation>();

        // The default shape's open or closed nature picks the placement shape, and the existing
        // shape is reused when it is already of the needed kind.
        annotation.Shape = GetPlacementShape(annotation.Shape.IsClosed, annotation.Shape, boundsAtVisual, token);
        settings.CopyTo(annotation, true);

        if (clearFill)
        {
            // Removing the fill only applies to filled styles; other styles are left unchanged.
            if (annotation.Style is FilledStyle style)
            {
                style.Fill = null;
            }
        }

        // Checked after shape and style are set, so the test sees the annotation as it would be
        // placed.
        if (!annotated.CanHaveAnnotation(annotation))
        {
            return false;
        }

        Log.Info($"Begin annotation placement at {boundsAtVisual.Center}: {annotation}");

        // Set before any indicator appears, so edits made during placement are not recorded
        // separately as undo actions.
        NewAnnotation = annotation;
        PlacementMode mode = GetCurrentPlacementMode();
        // Bit 0x1 of the mode, set by the Ctrl-dependent cases of GetCurrentPlacementMode, selects
        // a rubber band.
        bool isRubberBand = mode.HasFlag(PlacementMode.RubberBandFlag);
        var placedVisual = new CanvasDrawingVisual(annotation, CanvasContext);

        PlacementIndicator indicator;
        // In rubber-band mode only the indicator's target is added to the visual tree, and the
        // annotation is not added to the model's children. The other mode adds the visual, shows a
        // placement indicator, then adds the annotation to the model.
        if (isRubberBand)
        {
            indicator = await indicators.SetRubberBand(placedVisual, annotatedVisual.Item.Transforms);
            indicator.Target.Item.IsConstrainedToLayoutBounds = true;
            annotatedVisual.Children.Add(indicator.Target);
        }
        else
        {
            annotatedVisual.Children.Add(placedVisual);
            indicator = await indicators.SetPlacement(placedVisual);
            annotated.Children.Add(annotation);
        }

        if (!await ContinuePlacement(indicator, token))
        {
            CancelPlacement();
            return false;
        }

        // The minimum size comes from the annotation settings.
        Size minSize = settings.MinSize;
        return EndPlacement(indicator, placedVisual, minSize, annotatedVisual, token);
    }

    /// <summary>
    /// Places an empty text annotation at the press point, sized to the natural size of its empty
    /// text. It passes no indicator and no minimum size to EndPlacement, so no drag is needed.
    /// </summary>
    private bool BeginTextAnnotationPlacement(Extent boundsAtVisual, CanvasDrawingVisual annotatedVisual,
        CancellationToken token)
    {
        var annotated = annotatedVisual.Item as AnnotatedDrawing;
        Guard.IsNotNull(annotated, nameof(annotated));
        if (!annotated.CanHaveChildAnnotations)
        {
            return false;
        }

        TextAnnotation annotation = new();
        ToolSettings?.TextSettings.CopyTo(annotation, true);

        // Text is emptied after the settings are copied, so the copy cannot leave text behind.
        annotation.Text = "";

        TextBoundary? shape = annotation.Shape as TextBoundary;
        Guard.IsNotNull(shape, nameof(shape));
        WpfTextMetrics metrics = shape.GetTextMetrics(this);
        // The top-left of the press area becomes the text origin; the press area's size is not
        // used.
        var placedBounds = new Extent(boundsAtVisual.TopLeft, metrics.NaturalSize);
        annotation.Shape.FitWithinBounds(placedBounds);

        Log.Info($"Begin text placement at {boundsAtVisual.Center}: {annotation}");

        NewAnnotation = annotation;
        var placedVisual = new CanvasDrawingVisual(annotation, CanvasContext);
        annotatedVisual.Children.Add(placedVisual);
        annotated.Children.Add(annotation);

        return EndPlacement(default, placedVisual, Size.Empty, annotatedVisual, token);
    }

    /// <summary>
    /// Starts the user's edit on the indicator according to the current placement mode and waits
    /// for its EndEdit. It returns false if the token is cancelled by then, the edit cannot start,
    /// or an OperationCanceledException escapes.
    /// </summary>
    private async Task<bool> ContinuePlacement(PlacementIndicator indicator, CancellationToken token)
    {
        TaskCompletionSource<bool> tcs = new();

        void HandleEndEdit(object s, EventArgs e)
        {
            try
            {
                // Cancellation is checked when the edit ends, so a placement finished after
                // cancellation still reports false.
                bool result = !token.IsCancellationRequested;
                // The handler removes itself before completing the task, so a later EndEdit cannot
                // complete it a second time.
                indicator.EndEdit -= HandleEndEdit;
                tcs.SetResult(result);
            }
            catch (Exception ex)
            {
                Log.Handle(ex);
                tcs.SetResult(false);
            }
        }

        indicator.EndEdit += HandleEndEdit;

        try
        {
            // The mode is read again here, so Ctrl is sampled when the edit begins.
            PlacementMode mode = GetCurrentPlacementMode();
            switch (mode)
            {
                case PlacementMode.DragExtent:
                case PlacementMode.DragExtentRubberBand:
                    // Rectangular targets start a corner drag and other shapes a vertex drag; a
                    // false return from either ends the placement as failed.
                    if (!(indicator.IsTargetRectangular
                            ? indicator.BeginCornerDrag(2, token)
                            : indicator.BeginVertexDrag(1, token)))
                    {
                        return false;
                    }

                    break;

                case PlacementMode.Draw:
                case PlacementMode.DrawRubberBand:
                    if (!indicator.BeginDrawing(default))
                    {
                        return false;
                    }

                    break;

                case PlacementMode.ClickToAdd:
                case PlacementMode.ClickToAddRubberBand:
                    if (!indicator.BeginPolygon(default))
                    {
                        return false;
                    }

                    break;
                default:
                    // Click and None have no edit gesture here and are passed to
                    // Guard.ThrowUnexpected.
                    Guard.ThrowUnexpected();
                    break;
            }

            return await tcs.Task;
        }
        catch (OperationCanceledException)
        {
            return false;
        }
    }

    /// <summary>
    /// Removes an annotation from its parent and records an undo action only when the removal
    /// succeeded. It returns false for null, for an annotation with no parent, or when removal
    /// fails.
    /// </summary>
    private bool EraseAnnotation(Annotation? annotation)
    {
        if (annotation == null)
        {
            return false;
        }

        AnnotatedDrawing? parent = annotation.Parent;

        bool deleted = parent?.Children.Remove(annotation) == true;
        if (deleted)
        {
            Log.Info($"Erased annotation: {annotation} at {annotation.Bounds}");
        }
        else
        {
            Log.Info($"Erase annotation failed (no parent): {annotation} at {annotation.Bounds}");
        }

        if (deleted)
        {
            OnItemDeleted(annotation, parent);
        }

        return deleted;
    }

    /// <summary>
    /// Creates a text-selection indicator for the annotation on this control's dispatcher, shows
    /// it, and starts editing on the indicator's dispatcher. Any other indicator kind is ignored.
    /// </summary>
    private async Task SetTextEditing(CanvasDrawingVisual textAnnotationVisual)
    {
        SelectionIndicator selectionIndicator = await Dispatcher.InvokeAsync(() =>
            TextSelectionIndicator.CreateFromTextSelection(textAnnotationVisual,
                CanvasContext?.Settings.ToolSettings));

        if (selectionIndicator is not TextSelectionIndicator textSelectionIndicator)
        {
            return;
        }

        Indicators?.SetSelection(textSelectionIndicator);

        await textSelectionIndicator.Dispatcher.InvokeAsync(() => textSelectionIndicator.BeginEditingText());

        // The tool switches to Placement only after a 100 ms delay following the start of editing.
        await Task.Delay(100);
        ActiveTool = CanvasTool.Placement;
    }

    /// <summary>
    /// Judges a finished placement by its shape bounds taken to screen space. The explicit visual
    /// wins over the indicator's target. Zero size fails; otherwise it fails only when both width
    /// and height fall below the minimum. Example: minimum 10x10, area 4x30 passes, area 4x6 fails.
    /// </summary>
    private bool IsPlacementValid(PlacementIndicator? indicator, CanvasDrawingVisual? visual, Size minSize)
    {
        if (!TryGetViewModelForInteraction(out ICanvasViewModel? viewModel, out IndicatorContainer? indicators))
        {
            return false;
        }

        ItemVisual<CanvasDrawing>? effectiveVisual = visual ?? indicator?.Target;
        Extent areaAtItem = effectiveVisual?.Item?.Shape.Bounds ?? default;
        IScaleTranslateMatrix transformToCanvas =
            effectiveVisual?.Item?.Transforms.ToCanvas ?? ScaleTranslateMatrix.Identity;

        if (areaAtItem.Size.IsEquivalentToZero())
        {
            return false;
        }

        Extent areaAtScreen = areaAtItem.Transform(transformToCanvas)
            .Transform(viewModel.TransformToScreen);
        return !(areaAtScreen.Width < minSize.Width && areaAtScreen.Height < minSize.Height);
    }

    private bool TryGetViewModel(out ICanvasViewModel? vm)
    {
        vm = ViewModel;
        return vm != null;
    }

    /// <summary>
    /// Both outputs are assigned even when it returns false; the result is true only when
    /// interaction is enabled and both exist.
    /// </summary>
    private bool TryGetViewModelForInteraction(out ICanvasViewModel? vm, out IndicatorContainer? indicators)
    {
        vm = ViewModel;
        indicators = Indicators;
        return IsInteractionEnabled && vm != null && indicators != null;
    }

    /// <summary>
    /// Looks up a resource keyed by the active CanvasTool value itself and turns it into a cursor,
    /// falling back to the arrow. Failures are logged, and the arrow is then attempted with any
    /// second failure ignored.
    /// </summary>
    private void UpdateCursor()
    {
        try
        {
            CanvasTool tool = ActiveTool;
            var resource = TryFindResource(tool) as FrameworkElement;
            Cursor? uiCursor = resource?.ToCursor(this) ?? Cursors.Arrow;

            Cursor = uiCursor;
        }
        catch (Exception ex)
        {
            Log.Warning("Failed to set presentation cursor. Using arrow.", details: ex.ToString());

            try
            {
                Cursor = Cursors.Arrow;
            }
            catch
            {
                // ignored
            }
        }
    }

    /// <summary>
    /// Builds a 24x24 hand icon from a template, wraps it in a grid scaled by the UI scale, and
    /// renders that into a cursor. Each call builds a new one.
    /// </summary>
    private Cursor? GetHandCursor(bool closedHand)
    {
        float scale = ViewModel?.AppSettings.UserInterface.UIScale ?? 1f;
        var parent = new Grid { LayoutTransform = new ScaleTransform(scale, scale) };
        string resourceKey = closedHand ? "OblaRo.Template.Icon.HandClosed" : "OblaRo.Template.Icon.HandOpen";
        var handTemplate = (ControlTemplate?)TryFindResource(resourceKey);
        var handIcon = new Icon
        {
            Width = 24, Height = 24,
            Template = handTemplate
        };

        parent.Children.Add(handIcon);

        return parent.ToCursor(this);
    }

    private void HandlePresentationSettingsChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only a HitTolerance change matters here; other settings changes are ignored.
        if (e.PropertyName == nameof(ICanvasSettings.HitTolerance))
        {
            ICanvasSettings? settings = CanvasSettings;
            if (settings != null)
            {
                HitTolerance = settings.HitTolerance;
            }
        }
    }

    private void HandleVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (IsVisible)
        {
            // On becoming visible, indicators and the active canvas visual are invalidated; the
            // canvas visual is queued on its container's dispatcher.
            Indicators?.InvalidateRender(true);

            // Invalidate this canvas immediately upon visibility.
            CanvasContainerVisual? container = ActiveContainer;
            container?.Dispatcher.InvokeAsync(() => container.ActiveCanvasVisual?.InvalidateRender(true, true));
        }
    }

    private void HandleContentChanged(object? sender, ItemEventArgs<ICanvasList?> e)
    {
        // Reads the content back from the view model instead of the event arguments.
        ActiveContent = ViewModel?.Content;
    }

    private PlacementMode GetCurrentPlacementMode()
    {
        // Ctrl is sampled from the keyboard on every call, so the result can differ between the
        // press and later calls.
        bool rubberBand = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);

        // With Ctrl, Arrow gives ClickToAddRubberBand and Line gives plain ClickToAdd; without
        // Ctrl both fall through to DragExtent.
        switch (ActiveTool)
        {
            case CanvasTool.Click:
                return PlacementMode.Click;

            case CanvasTool.Draw:
            case CanvasTool.Freehand:
                return PlacementMode.Draw;

            // Guarded cases must stay before the unguarded cases for the same tool, because the
            // first matching label wins. Zoom, CropZoom, WaveformX, GraphX and Text always carry
            // RubberBandFlag: ClickToAddRubberBand (0x81) with Ctrl, DragExtentRubberBand (0x21)
            // without.
            case CanvasTool.Zoom when rubberBand:
            case CanvasTool.CropZoom when rubberBand:
            case CanvasTool.WaveformX when rubberBand:
            case CanvasTool.GraphX when rubberBand:
            case CanvasTool.Text when rubberBand:
            case CanvasTool.Arrow when rubberBand:
                return PlacementMode.ClickToAddRubberBand;

            case CanvasTool.Line when rubberBand:
            case CanvasTool.Polygon:
            case CanvasTool.FilledPolygon:
            case CanvasTool.Polyline:
                return PlacementMode.ClickToAdd;

            // Highlight uses a plain drag extent only with follow-along enabled; otherwise it
            // falls to DragExtentRubberBand below.
            case CanvasTool.Highlight when ToolSettings?.HighlightSettings.UseFollowAlong == true:
            case CanvasTool.Arrow:
            case CanvasTool.Line:
            case CanvasTool.Rectangle:
            case CanvasTool.FilledRectangle:
            case CanvasTool.Ellipse:
            case CanvasTool.FilledEllipse:
            case CanvasTool.Invert:
            case CanvasTool.Obscure:
            case CanvasTool.Focus:
            case CanvasTool.ExhibitSticker:
            case CanvasTool.Callout:
            case CanvasTool.Redact:
            case CanvasTool.Stamp:
            case CanvasTool.ScrollingText:
            case CanvasTool.CountdownText:
                return PlacementMode.DragExtent;

            case CanvasTool.Highlight:
            case CanvasTool.Zoom:
            case CanvasTool.CropZoom:
            case CanvasTool.WaveformX:
            case CanvasTool.GraphX:
            case CanvasTool.Text:
            case CanvasTool.Split:
                return PlacementMode.DragExtentRubberBand;

            // These tools place nothing; GetPlacementShape throws OperationCanceledException for
            // this mode.
            case CanvasTool.None:
            case CanvasTool.Select:
            case CanvasTool.Placement:
            case CanvasTool.Pan:
            case CanvasTool.TimelinePan:
                return PlacementMode.None;

            default:
                Guard.ThrowUnexpected();
                return PlacementMode.None; // unreachable
        }
    }

    /// <summary>
    /// Reuses the given shape when it is of the needed kind, otherwise creates one. Closed shapes
    /// become polygons in draw and click modes and rectangles in drag modes; open shapes become
    /// polylines or lines. Any other mode throws OperationCanceledException.
    /// </summary>
    private Shape GetPlacementShape(bool isClosed, Shape? existingShape = null, Extent? initialBounds = default,
        CancellationToken token = default)
    {
        switch (GetCurrentPlacementMode())
        {
            case PlacementMode.Draw:
            case PlacementMode.DrawRubberBand:
            case PlacementMode.ClickToAdd:
            case PlacementMode.ClickToAddRubberBand:
                if (isClosed)
                {
                    existingShape = existingShape as Polygon ?? new Polygon();
                }
                else
                {
                    existingShape = existingShape as Polyline ?? new Polyline();
                }

                break;

            case PlacementMode.DragExtent:
            case PlacementMode.DragExtentRubberBand:
                if (isClosed)
                {
                    var rect = existingShape as RectangularShape ?? new Rectangle();
                    // An empty rectangle is first seeded with the corners of the initial bounds.
                    if (rect.IsEmpty && initialBounds.HasValue)
                    {
                        rect.SetPoints(initialBounds.Value.ToPoints());
                    }

                    existingShape = rect;
                }
                else
                {
                    existingShape = existingShape as Line ?? new Line();
                }

                break;

            case PlacementMode.None:
            default:
                throw new OperationCanceledException();
        }

        // The final shape is fitted into the initial bounds whenever they are given.
        if (existingShape != null && initialBounds != null)
        {
            existingShape.FitWithinBounds(initialBounds.Value);
        }

        return existingShape!;
    }

    private void OnItemEdited(CanvasChange change, UserActionType actionType, string? actionTargetLabel = null)
    {
        // A change to the annotation being placed is not recorded, so placing it produces no
        // separate edit entries.
        if (NewAnnotation != null && NewAnnotation.Id == (change as DrawingChange)?.DrawingId)
        {
            return;
        }

        if (TryGetViewModel(out ICanvasViewModel? vm))
        {
            vm.AddUndoAction(change, new UserAction(actionType, actionTargetLabel));
        }
    }

    private void OnItemAdded(Annotation item)
    {
        if (TryGetViewModel(out ICanvasViewModel? vm))
        {
            vm.AddUndoAction(item);
        }
    }

    /// <summary>
    /// The parent it was removed from is passed along with the annotation.
    /// </summary>
    private void OnItemDeleted(Annotation item, AnnotatedDrawing? removedFrom)
    {
        if (TryGetViewModel(out ICanvasViewModel? vm))
        {
            vm.AddUndoAction(item, removedFrom);
        }
    }

    private static bool IsContentInteractive(CanvasDrawingVisual p)
    {
        // A visual with no item, a non-interactive item, or a hidden item is never a hit-test
        // target.
        return p.Item?.IsInteractive == true && p.IsItemVisible;
    }

    private void HandleIndicatorEdited(object? sender, InteractionChangeEventArgs e)
    {
        // Only annotation drawings produce undo entries here, labelled with the drawing's display
        // name.
        if (e.Drawing is Annotation || e.Drawing is AnnotationDrawing)
        {
            OnItemEdited(e.Change, UserActionType.SelectionIndicatorEdited, e.Drawing.DisplayName);
        }
    }

    private void UndoService_Changed(object? sender, EventArgs e)
    {
        // Any change to the undo history ends the current series of smart scrolls; the next wheel
        // event starts a new interaction.
        _smartScrollInteraction = null;
    }

    private static void OnContentBackgroundChanged(DependencyObject o, DependencyPropertyChangedEventArgs args)
    {
        if (o is CanvasControl control)
        {
            // A value that is not a Brush reaches the render element as null.
            control.RenderElement.ContentBackground = args.NewValue as Brush;
        }
    }

    /// <summary>
    /// Bit 0x1 marks the rubber-band variant, and the higher bits pick the gesture. OnMouseUp masks
    /// with DragExtent and Draw to match either variant.
    /// </summary>
    [Flags]
    private enum PlacementMode
    {
        None = 0,
        RubberBandFlag = 0x1,
        DragExtent = 0x20,
        DragExtentRubberBand = DragExtent | RubberBandFlag,
        Draw = 0x40,
        DrawRubberBand = Draw | RubberBandFlag,
        ClickToAdd = 0x80,
        ClickToAddRubberBand = ClickToAdd | RubberBandFlag,
        /// <summary>
        /// Click has no rubber-band variant and no edit gesture in ContinuePlacement.
        /// </summary>
        Click = 0x100
    }
}
