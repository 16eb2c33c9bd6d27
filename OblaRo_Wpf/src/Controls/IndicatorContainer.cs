using System;
using System.Linq;
using System.Threading.Tasks;
using OblaRo.Collections;
using OblaRo.Controls.Indicators;
using OblaRo.Drawing;
using OblaRo.Extensions;
using OblaRo.Services;
using OblaRo.Spatial;
using OblaRo.ViewModels;
using OblaRo.Windows.Controls;
using OblaRo.Windows.Controls.Indicators;

namespace OblaRo.Controls;

/// <summary>
/// The layer of a canvas control that holds its indicators (hover, rubber band, placement,
/// selection) over the canvas, in the control's own space. An indicator's edits are passed on when
/// its edit ends, and the indicator leaves the layer then (the view model's selection's stay while
/// their drawings are selected).
/// </summary>
public class IndicatorContainer : ViewControl<ICanvasViewModel>
{
    /// <summary>
    /// An indicator ended an edit of its drawing.
    /// </summary>
    public event EventHandler<InteractionChangeEventArgs>? IndicatorEdited;

    /// <summary>
    /// The canvas list the indicators' drawings belong to.
    /// </summary>
    public ICanvasList? Content => ViewModel?.Content;

    /// <summary>
    /// The layer covers its canvas control, whose view model maps the canvas into the control's
    /// area; the inverse maps the layer's points to the canvas.
    /// </summary>
    public IScaleTranslateMatrix GetTransformToCanvas()
    {
        return ViewModel?.TransformToScreen.Inverse ?? ScaleTranslateMatrix.Identity;
    }

    /// <inheritdoc />
    protected override void BindViewModel(ICanvasViewModel viewModel)
    {
        base.BindViewModel(viewModel);
        viewModel.SelectedContent.ItemsChanged += HandleSelectedContentChanged;
        _ = RefreshSelection();
    }

    /// <inheritdoc />
    protected override void UnbindViewModel(ICanvasViewModel viewModel)
    {
        base.UnbindViewModel(viewModel);
        viewModel.SelectedContent.ItemsChanged -= HandleSelectedContentChanged;
        _ = RefreshSelection();
    }

    public Task ClearHovered()
    {
        return Dispatcher.InvokeAsync(() =>
        {
            foreach (HoverIndicator indicator in Children.OfType<HoverIndicator>().ToList())
            {
                Children.Remove(indicator);
            }
        }).Task;
    }

    /// <summary>
    /// Shows a rubber band of the shape, placed by the transforms.
    /// </summary>
    public Task<RubberBandIndicator> SetRubberBand(Shape shape, ILayoutTransforms transforms)
    {
        return SetPlacementIndicator(viewModel => new RubberBandIndicator(shape, transforms, viewModel));
    }

    /// <summary>
    /// Shows a rubber band of the visual's shape, placed by the transforms, for the visual that is
    /// placed when the band ends.
    /// </summary>
    public Task<RubberBandIndicator> SetRubberBand(CanvasDrawingVisual pendingTarget, ILayoutTransforms transforms)
    {
        return SetPlacementIndicator(viewModel => new RubberBandIndicator(pendingTarget, transforms, viewModel));
    }

    /// <summary>
    /// Shows the placement indicator of the visual being placed.
    /// </summary>
    public Task<PlacementIndicator> SetPlacement(CanvasDrawingVisual target)
    {
        return SetPlacementIndicator(viewModel => new PlacementIndicator(target, viewModel));
    }

    /// <summary>
    /// Takes the placement indicator shown, if any, off the layer.
    /// </summary>
    public Task ClearPlacement()
    {
        return Dispatcher.InvokeAsync(RemovePlacements).Task;
    }

    /// <summary>
    /// Shows a selection indicator; like a placement, it leaves the layer when its edit ends.
    /// </summary>
    public void SetSelection(SelectionIndicator indicator)
    {
        indicator.EndEdit += HandleIndicatorEndEdit;
        Children.Add(indicator);
    }

    /// <summary>
    /// One placement at a time: a new placement indicator replaces the one shown.
    /// </summary>
    private Task<TIndicator> SetPlacementIndicator<TIndicator>(Func<ICanvasViewModel, TIndicator> create)
        where TIndicator : PlacementIndicator
    {
        return Dispatcher.InvokeAsync(() =>
        {
            RemovePlacements();

            TIndicator indicator = create(ViewModel);
            indicator.EndEdit += HandleIndicatorEndEdit;
            Children.Add(indicator);
            return indicator;
        }).Task;
    }

    /// <summary>
    /// Shows a selection indicator (outline and handles) for each drawing of the view model's
    /// selection that the canvas shows, in place of those shown before. They stay while their
    /// drawing is selected; their edits are passed on.
    /// </summary>
    private Task RefreshSelection()
    {
        return Dispatcher.InvokeAsync(() =>
        {
            foreach (SelectionIndicator shown in Children.OfType<SelectionIndicator>()
                         .Where(i => i is not TextSelectionIndicator).ToList())
            {
                Remove(shown);
            }

            ICanvasViewModel? viewModel = ViewModel;
            CanvasContainerVisual? canvasVisual = Content?.GetCanvasVisual();
            if (viewModel == null || canvasVisual == null)
            {
                return;
            }

            foreach (CanvasDrawing drawing in viewModel.SelectedContent.ReadOnly)
            {
                CanvasDrawingVisual? visual =
                    canvasVisual.FindFirstDescendant<CanvasDrawingVisual>(v => ReferenceEquals(v.Item, drawing));
                if (visual != null)
                {
                    var indicator = new SelectionIndicator(visual, viewModel);
                    indicator.EndEdit += HandleSelectionEndEdit;
                    Children.Add(indicator);
                }
            }
        }).Task;
    }

    private void RemovePlacements()
    {
        foreach (PlacementIndicator placement in Children.OfType<PlacementIndicator>().ToList())
        {
            Remove(placement);
        }
    }

    /// <summary>
    /// Takes the indicator off the layer; a rubber band also takes the proxy it drew on the canvas
    /// off its visual.
    /// </summary>
    private void Remove(ManipulationIndicator indicator)
    {
        indicator.EndEdit -= HandleIndicatorEndEdit;
        indicator.EndEdit -= HandleSelectionEndEdit;
        Children.Remove(indicator);
        if (indicator is RubberBandIndicator band)
        {
            band.Target.Parent?.Children.Remove(band.Target);
        }
    }

    private void HandleSelectedContentChanged(object? sender, CollectionChangeEventArgs<CanvasDrawing> e)
    {
        _ = RefreshSelection();
    }

    private void HandleIndicatorEndEdit(object? sender, InteractionChangeEventArgs e)
    {
        if (sender is ManipulationIndicator indicator)
        {
            Remove(indicator);
        }

        HandleSelectionEndEdit(sender, e);
    }

    private void HandleSelectionEndEdit(object? sender, InteractionChangeEventArgs e)
    {
        if (e.Change != CanvasChange.None)
        {
            IndicatorEdited?.Invoke(this, e);
        }
    }
}
