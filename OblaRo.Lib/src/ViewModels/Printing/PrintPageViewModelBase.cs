/*
 * Fits a paper page given in inches into a preview area in view units, and exposes the scaled
 * page, margin and content sizes. Page size and margin setters, view appearance and preview
 * resizes all lead to RefreshPage. RefreshPage recomputes the scale and sizes, then passes
 * RefreshContent to the notifier, which sets AvailableSize.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using MvvmCross.ViewModels;
using Autofac;
using MvvmCross.Base;
using System.Linq;
using OblaRo.Devices;
using OblaRo.Drawing;
using OblaRo.Settings;
using OblaRo.Spatial;

namespace OblaRo.ViewModels.Printing
{
    /// <summary>
    /// Represents a page in a print job.
    /// </summary>
    public abstract class PrintPageViewModelBase : CanvasViewModel, IPrintPageViewModelBase
    {
        #region Fields

        /// <summary>
        /// Default preview area in view units. The setters below ignore zero or negative values.
        /// </summary>
        private float _previewWidth = 330, _previewHeight = 440;

        #endregion

        #region Functions

        public void SetPageSize(float widthInches, float heightInches)
        {
            PageWidthInches = widthInches;
            PageHeightInches = heightInches;
            RefreshPage(0);
        }

        public void SetPageMargin(float leftInches, float topInches, float rightInches, float bottomInches)
        {
            PageMarginLeftInches = leftInches;
            PageMarginTopInches = topInches;
            PageMarginRightInches = rightInches;
            PageMarginBottomInches = bottomInches;
            RefreshPage(0);
        }

        protected void RefreshPage(int contentRefreshDelayMilliseconds = 500)
        {
            if (!IsShown)
                return;

            var maxPreviewWidth = PreviewWidth - 32;
            var maxPreviewHeight = PreviewHeight - 32;

            // Takes the smaller of the two fits so the whole page stays inside the reduced area.
            // With the default 330 by 440 preview and an 8.5 by 11 inch page, 298 / 8.5 ≈ 35.06
            // and 408 / 11 ≈ 37.09, so the scale is about 35.06 units per inch.
            PagePreviewScale = Math.Min(maxPreviewWidth / PageWidthInches, maxPreviewHeight / PageHeightInches);

            // Margins use the same scale factor, so at that scale 0.5 inch becomes about 17.5
            // units.
            PageMargin = new Thickness(PagePreviewScale * PageMarginLeftInches, PagePreviewScale * PageMarginTopInches, PagePreviewScale * PageMarginRightInches, PagePreviewScale * PageMarginBottomInches);

            PageWidth = PageWidthInches * PagePreviewScale;
            PageHeight = PageHeightInches * PagePreviewScale;

            ContentWidth = PageWidth - PageMargin.Horizontal;
            ContentHeight = PageHeight - PageMargin.Vertical;

            // These properties have private setters that raise no events, so the changes are
            // raised here; ContentWidth and ContentHeight are not notified here.
            OnPropertyChanged(nameof(PageWidth));
            OnPropertyChanged(nameof(PageHeight));
            OnPropertyChanged(nameof(PageMargin));

            // AvailableSize is updated through the notifier rather than directly, using the delay
            // the caller gives.
            Notifier.InvokeThrottled(RefreshContent, contentRefreshDelayMilliseconds, false);
        }

        protected void RefreshContent()
        {
            AvailableSize = new Size(ContentWidth, ContentHeight);
        }

        protected override void OnViewAppeared()
        {
            base.OnViewAppeared();

            var canvas = ActiveCanvas;
            if (canvas is not null) 
            {
                // Sets the canvas background to solid white each time the view appears, if a
                // canvas exists.
                canvas.Style.Fill = Brushes.SolidWhite;
            }

            // Computes the page layout and content size now that the view is shown, since
            // refreshes before the view appeared only stored the inch values.
            RefreshPage(0);
        }

        protected void OnPreviewSizeChanged()
        {
            RefreshPage(500);
        }

        protected override void OnAvailableSizeChanged()
        {
            // Renders at twice the content area; the preview subclass overrides this to halve it
            // instead.
            AvailableResolution = AvailableSize * 2;
        }
        #endregion

        #region Construction

        protected PrintPageViewModelBase(IPrintViewModelContext printContext) : base(printContext)
        {
            DisplayName = "Print Page";

            // Defaults to an 8.5 by 11 inch page with half-inch margins on every side.
            SetPageSize(8.5f, 11f);
            SetPageMargin(0.5f, 0.5f, 0.5f, 0.5f);

            IsInteractionEnabled = false;
        }

        #endregion

        #region Public Properties

        public float PreviewWidth {
            get {
                return _previewWidth;
            }
            set {
                if (value <= 0)
                    return;

                // Returns early when Notifier.SetProperty returns false, which skips the relayout.
                if(!Notifier.SetProperty(ref _previewWidth, value, out _, true, nameof(PreviewWidth)))
                    return;

                // A preview resize passes 500 ms to RefreshPage, while page size and margin
                // changes pass zero.
                OnPreviewSizeChanged();
                OnPropertyChanged();
            }
        }

        public float PreviewHeight {
            get {
                return _previewHeight;
            }
            set {
                if (value <= 0)
                    return;

                if (!Notifier.SetProperty(ref _previewHeight, value, out _, true, nameof(PreviewHeight)))
                    return;

                OnPreviewSizeChanged();
                OnPropertyChanged();
            }
        }

        public PrintSettings Settings { get; } = new PrintSettings();
        #endregion

        #region Protected Properties

        protected float PageWidthInches { get; private set; }
        protected float PageHeightInches { get; private set; }

        protected float PageMarginBottomInches { get; private set; }
        protected float PageMarginTopInches { get; private set; }
        protected float PageMarginLeftInches { get; private set; }
        protected float PageMarginRightInches { get; private set; }
        #endregion

        #region Protected Properties
        protected float PagePreviewScale {
            get; private set;
        }
        #endregion

        #region Public Properties
        public float ContentWidth { get; private set; }
        public float ContentHeight { get; private set; }

        public float PageWidth { get; private set; }
        public float PageHeight { get; private set; }

        public Thickness PageMargin { get; private set; }

        public IPrinter Printer { get; set; }

        #endregion
    }

}
