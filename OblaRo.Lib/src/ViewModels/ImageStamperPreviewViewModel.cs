/*
 * Shows a page preview on a canvas whose content size is the preview width and height multiplied
 * by PreviewScale. Changing any of these three properties recomputes ContentWidth, ContentHeight
 * and AvailableSize, but only while the view is shown. OnViewAppeared recomputes them
 * unconditionally, and the available size is mirrored into AvailableResolution. The constructor
 * turns off double-click erasing, clears the aspect and starts with the select tool on the shared
 * canvas settings.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using OblaRo.Drawing;
using OblaRo.Extensions;
using OblaRo.Services;
using OblaRo.Spatial;
using System.Text.Json;

namespace OblaRo.ViewModels
{
    [ServiceRegistration(ServiceInstanceScope.InstancePerDependency, [typeof(IImageStamperPreviewViewModel)])]
    public class ImageStamperPreviewViewModel : CanvasViewModel, IImageStamperPreviewViewModel
    {
        /// <summary>
        /// At the starting scale of 1, content is 330 by 440 until these values change.
        /// </summary>
        private float _previewWidth = 330;
        private float _previewHeight = 440;
        private float _previewScale = 1;

        public ImageStamperPreviewViewModel(IImageStamperContext canvasContext)
            : base(canvasContext)
        {
            DisplayName = "Stamp Page";
            IsInteractionEnabled = true;
            IsDropAllowed = true;

            CanvasContext.Settings.UseDoubleClickToEraseAnnotations = false;
            CanvasContext.Settings.Aspect = Aspect.Empty;
            CanvasContext.Settings.ToolSettings.Tool = CanvasTool.Select;
        }

        protected void RefreshPage(int contentRefreshDelayMilliseconds = 500)
        {
            // Sizes are only pushed while the view is shown; OnViewAppeared calls RefreshContent
            // to apply the current preview size.
            if (!IsShown)
            {
                return;
            }

            var previewWidth = PreviewWidth;
            var previewHeight = PreviewHeight;

            // For example, a 330 by 440 preview at PreviewScale 1.5 gives content of 495 by 660,
            // which also becomes AvailableSize.
            ContentWidth = previewWidth * PreviewScale;
            ContentHeight = previewHeight * PreviewScale;

            AvailableSize = new Size(ContentWidth, ContentHeight);
        }

        /// <summary>
        /// Same computation as RefreshPage but without the IsShown check, so it can run as the view
        /// appears.
        /// </summary>
        protected void RefreshContent()
        {
            ContentWidth = PreviewWidth * PreviewScale;
            ContentHeight = PreviewHeight * PreviewScale;
            AvailableSize = new Size(ContentWidth, ContentHeight);
        }

        #region Overrides

        protected override void OnViewAppeared()
        {
            base.OnViewAppeared();
            var canvas = ActiveCanvas;
            if (canvas is not null)
            {
                // Without an active canvas only the white fill is skipped; the size refresh still
                // runs.
                canvas.Style.Fill = Brushes.SolidWhite;
            }

            RefreshContent();
        }

        protected void OnPreviewSizeChanged()
        {
            RefreshPage(contentRefreshDelayMilliseconds: 500);
        }

        protected override void OnAvailableSizeChanged()
        {
            // Keeps the canvas resolution equal to the scaled preview size instead of a separate
            // value.
            AvailableResolution = AvailableSize;
        }

        #endregion Overrides

        #region Properties

        public float PreviewWidth
        {
            get => _previewWidth;
            set
            {
                // Zero or negative values are ignored, which keeps content sizes positive. The
                // size refresh runs before the change notification, so listeners read updated
                // content dimensions.
                if (value <= 0)
                {
                    return;
                }

                if (!this.Notifier.SetProperty(ref _previewWidth, value, out _, useEqualsComparison: true))
                {
                    return;
                }

                OnPreviewSizeChanged();
                OnPropertyChanged(nameof(PreviewWidth));
            }
        }

        public float PreviewHeight
        {
            get => _previewHeight;
            set
            {
                if (value <= 0)
                {
                    return;
                }

                if (!this.Notifier.SetProperty(ref _previewHeight, value, out _, useEqualsComparison: true))
                {
                    return;
                }

                OnPreviewSizeChanged();
                OnPropertyChanged(nameof(PreviewHeight));
            }
        }

        public float PreviewScale
        {
            get => _previewScale;
            set
            {
                if (value <= 0)
                {
                    return;
                }

                if (!this.Notifier.SetProperty(ref _previewScale, value, out _, useEqualsComparison: true))
                {
                    return;
                }

                OnPreviewSizeChanged();
                OnPropertyChanged(nameof(PreviewScale));
            }
        }

        /// <summary>
        /// Written only by RefreshPage and RefreshContent; these auto-properties raise no
        /// notification of their own.
        /// </summary>
        public float ContentWidth { get; private set; }
        public float ContentHeight { get; private set; }

        #endregion Properties
    }
}
