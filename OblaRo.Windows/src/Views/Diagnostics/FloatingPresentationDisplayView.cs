using OblaRo.Spatial;
using OblaRo.Extensions;

namespace OblaRo.Windows.Views.Diagnostics;

/// <summary>
/// Interaction logic for FloatingPresentationDisplayView.xaml
/// </summary>
[OblaRo.ServiceRegistration(OblaRo.ServiceInstanceScope.Shared)]
public partial class FloatingPresentationDisplayView
    : WindowViewBase<OblaRo.ViewModels.Diagnostics.IFloatingPresentationDisplayViewModel> {
    /// <summary>
    /// Last bounds pushed to the view model; starts at the default value, so the first real bounds
    /// always count as a change.
    /// </summary>
    private Extent _previousRenderBounds;

    #region Private Members
        /// <summary>
        /// Initializes a new instance of the FloatingPresentationDisplayView class.
        /// </summary>
        public FloatingPresentationDisplayView() {
            InitializeComponent();
        }

        /// <summary>
        /// Updates the available size when the render bounds change.
        /// </summary>
        private void HandleLayoutUpdated(object? sender, System.EventArgs e) {
            // Skips the update while the window has no view model or is hidden, so only visible
            // bounds are reported.
            if (this.ViewModel is not { } vm || !IsVisible) return;

            // LayoutUpdated fires often, and setting AvailableSize can trigger another layout
            // pass. Changes within 1 unit are ignored so the size is pushed only on a real change.
            if (CanvasControl.TryGetRenderBounds(out var bounds) &&
                !bounds.IsEquivalent(_previousRenderBounds, Tolerance.Offset(1F))) {
                // Stored before assigning, so any layout pass caused by the assignment compares
                // against the new bounds.
                _previousRenderBounds = bounds;
                vm.AvailableSize = bounds.Size;
            }
        }
    #endregion
}
