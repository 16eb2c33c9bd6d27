/*
 * Dashboard view placed in a dockable pane on the right. While visible and bound, it pushes the
 * canvas control's render size to the view model's AvailableSize, but only when the bounds have
 * changed.
 */
using GongSolutions.Wpf.DragDrop;
using OblaRo.Extensions;
using OblaRo.Spatial;
using OblaRo.ViewModels;
using OblaRo.ViewModels.Designations;
using OblaRo.Windows.Views;

namespace OblaRo.Views.Designations;

[ServiceRegistration(ServiceInstanceScope.Transient)]
[DockablePresentation(Position = DockPosition.DockedRight, DesiredPaneHeight = 252f, MinPaneHeight = 252f, InsertAtBeginning = true)]
public partial class DesignationDashboardView : DesignationDashboardViewBase
{
	/// <summary>
	/// Bounds last sent to the view model. New bounds are compared with these to skip repeated
	/// layout passes.
	/// </summary>
	private Extent _previousRenderBounds;

	public DesignationDashboardView()
	{
		InitializeComponent();
	}
	
	/// <summary>
	/// Updates the available size if the visible areas of the control changed.
	/// </summary>
	private void HandleLayoutUpdated(object? sender, EventArgs e)
	{
		if (ViewModel is not { } viewModel || !IsVisible)
			return;

		// Stops when no bounds are available or when they match the last ones within
		// Tolerance.Offset(1), so small layout jitter does not reset AvailableSize.
		if (!CanvasControl.TryGetRenderBounds(out var bounds) ||
		    bounds.IsEquivalent(_previousRenderBounds, Tolerance.Offset(1)))
			return;

		_previousRenderBounds = bounds;
		((ICanvasViewModel)viewModel).AvailableSize = bounds.Size;
	}
}

public abstract partial class DesignationDashboardViewBase : DockableViewBase<IDesignationDashboardViewModel>;
