/*
 * Code-behind for the image stamper preview that follows the canvas's render bounds on each layout
 * pass. Passes are skipped while there is no view model, no canvas or the view is hidden. New
 * bounds replace the stored ones only when they can be read and differ beyond
 * Tolerance.Offset(1f).
 */
using OblaRo.Controls;
using OblaRo.Extensions;
using OblaRo.Spatial;
using OblaRo.ViewModels;
using System;
using System.Windows;
using OblaRo.Windows.Views;

namespace OblaRo.Views
{
    public abstract class ImageStamperPreviewViewBase : ViewBase<IImageStamperPreviewViewModel>
    {
        protected ImageStamperPreviewViewBase() { }
    }

    [ServiceRegistration(ServiceInstanceScope.Singleton)]
    public partial class ImageStamperPreviewView : ImageStamperPreviewViewBase
    {
        /// <summary>
        /// Starts as the default Extent and then holds the last bounds that differed beyond
        /// tolerance.
        /// </summary>
        private Extent _previousRenderBounds;

        public ImageStamperPreviewView()
        {
            this.InitializeComponent();
        }

        private void HandleLayoutUpdated(object sender, EventArgs e)
        {
            IImageStamperPreviewViewModel viewModel = this.ViewModel;
            CanvasControl canvasControl = this.CanvasControl;
            if (viewModel == null || !this.IsVisible || canvasControl == null)
            {
                return;
            }

            Extent newRenderBounds;
            // Small layout jitter within the tolerance is treated as no change, so the stored
            // bounds are not replaced.
            if(!this.CanvasControl.TryGetRenderBounds(out newRenderBounds) || newRenderBounds.IsEquivalent(_previousRenderBounds, Tolerance.Offset(1f)))
            {
                return;
            }
            _previousRenderBounds = newRenderBounds;
        }
    }
}
