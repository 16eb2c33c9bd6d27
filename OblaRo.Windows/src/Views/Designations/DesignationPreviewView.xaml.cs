/*
 * Pushes the canvas render size to the view model's AvailableSize after layout passes, but only
 * while a view model exists, the window is visible and the size has changed.
 */
using System;
using System.Windows.Controls;
using OblaRo.Spatial;
using OblaRo.Extensions;
using OblaRo.ViewModels.Designations;

namespace OblaRo.Windows.Views.Designations
{
    /// <summary>
    /// Interaction logic for DesignationPreviewView.xaml
    /// </summary>
    [OblaRo.ServiceRegistration]
    public partial class DesignationPreviewView : WindowViewBase<IDesignationPreviewViewModel>
    {
        /// <summary>
        /// Bounds last pushed to the view model; it starts as the default Extent until the first
        /// push.
        /// </summary>
        private Extent _previousRenderBounds;

        public DesignationPreviewView()
        {
            InitializeComponent();
        }

        private void HandleLayoutUpdated(object sender, EventArgs e)
        {
            var viewModel = ViewModel;
            if (viewModel == null || !IsVisible)
            {
                return;
            }

            // Stops when no render bounds are available or they lie within a 1.0 offset tolerance
            // of the last pushed bounds, so tiny layout shifts don't resend the size.
            if (!CanvasControl.TryGetRenderBounds(out Extent renderBounds) || renderBounds.IsEquivalent(_previousRenderBounds, Tolerance.Offset(1.0f)))
            {
                return;
            }

            _previousRenderBounds = renderBounds;

            viewModel.AvailableSize = renderBounds.Size;
        }
    }
}
