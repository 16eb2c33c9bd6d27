using System;

using OblaRo.Spatial;
using OblaRo.ViewModels.Presentation;
using OblaRo.Windows.Views;

namespace OblaRo.Views.Presentation;

/// <summary>
/// The window that shows the presentation on its display.
/// </summary>
[ServiceRegistration]
public partial class PresentationDisplayView : PresentationDisplayViewBase
{
    /// <summary>
    /// The last bounds given to the view model, so that only a real change is passed on.
    /// </summary>
    private Extent _previousRenderBounds;

    public PresentationDisplayView()
    {
        // The presentation is shown at the display's own scale.
        IsAutoScaleEnabled = false;
        InitializeComponent();
    }

    /// <summary>
    /// The canvas' size is the size the presentation is laid out for.
    /// </summary>
    private void HandleLayoutUpdated(object sender, EventArgs e)
    {
        if (ViewModel is not { } viewModel || !IsVisible)
            return;

        if (!CanvasControl.TryGetRenderBounds(out var renderBounds) || renderBounds.IsEquivalent(_previousRenderBounds, Tolerance.Offset(1f)))
            return;

        _previousRenderBounds = renderBounds;
        viewModel.AvailableSize = renderBounds.Size;
    }
}

/// <summary>
/// Non-generic base for the XAML root element, typed to the view model.
/// </summary>
public abstract class PresentationDisplayViewBase : WindowViewBase<IPresentationDisplayViewModel>
{
}
