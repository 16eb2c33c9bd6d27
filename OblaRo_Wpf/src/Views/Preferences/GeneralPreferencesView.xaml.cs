/*
 * Code-behind for the general preferences pane. Each section's Default button forwards to a reset
 * method on the view model, and async resets have their faults passed to HandleFaulted. The UI
 * scale preview can be panned by dragging: the mouse-down handler records the start point and
 * captures the mouse, the move handler scrolls by the drag distance, and the mouse-up handler
 * releases capture. Wheel turns inside the pane are redirected so they scroll the pane rather than
 * inner elements.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using OblaRo.ViewModels.Preferences;
using OblaRo.Windows.Views;
using OblaRo.Extensions;

namespace OblaRo.Views.Preferences
{
    /// <summary>
    /// Interaction logic for GeneralPreferencesView.xaml
    /// </summary>
    [ServiceRegistration]
    public partial class GeneralPreferencesView
        : ScrollingViewBase<IGeneralPreferencesViewModel>
    {
        public GeneralPreferencesView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The reset methods are on the concrete GeneralPreferencesViewModel, so buttons that use
        /// Pane do nothing when ViewModel is another IGeneralPreferencesViewModel implementation.
        /// </summary>
        private GeneralPreferencesViewModel? Pane => ViewModel as GeneralPreferencesViewModel;

        private void HandleGeneralDefaultClick(object sender, RoutedEventArgs e) => Pane?.HandleGeneralDefaultClick().HandleFaulted(LogAspect.UI);

        private void HandleUserInterfaceDefaultClick(object sender, RoutedEventArgs e) => Pane?.HandleUserInterfaceDefaultClick().HandleFaulted(LogAspect.UI);

        /// <summary>
        /// This reset is on the interface and returns nothing to watch, so it is called directly on
        /// ViewModel.
        /// </summary>
        private void HandleUIScaleDefaultClick(object sender, RoutedEventArgs e) => ViewModel?.HandleUIScaleDefaultClick();

        private void HandleAccesibilityDefaultClick(object sender, RoutedEventArgs e) => Pane?.HandleAccesibilityDefaultClick().HandleFaulted(LogAspect.UI);

        private void HandleDatabasePollingDefaultClick(object sender, RoutedEventArgs e) => Pane?.HandleDatabasePollingDefaultClick().HandleFaulted(LogAspect.UI);

        private void HandleReleaseChannelDefaultClick(object sender, RoutedEventArgs e) => Pane?.HandleReleaseChannelDefaultClick().HandleFaulted(LogAspect.UI);

        /// <summary>
        /// These fields hold the pointer position and scroll offsets at mouse-down, and each move
        /// computes from them rather than from the previous move.
        /// </summary>
        private Point _uiPreviewInitialPanPosition;
        private double _uiPreviewInitialScrollOffsetX = 1;
        private double _uiPreviewInitialScrollOffsetY = 1;

        private void ScrollViewer1_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            _uiPreviewInitialPanPosition = e
                .GetPosition(UIScalePreview);
            _uiPreviewInitialScrollOffsetX = UIScalePreview.HorizontalOffset;
            _uiPreviewInitialScrollOffsetY = UIScalePreview.VerticalOffset;
            // Capturing the mouse keeps move events arriving while the drag leaves the preview,
            // and IsMouseCaptured is what lets the move handler scroll.
            UIScalePreview.CaptureMouse();
        }

        private void ScrollViewer1_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (UIScalePreview.IsMouseCaptured)
            {
                // Scroll manually to scroll to location of drag. This is the "delta" bit.
                var p = e.GetPosition(UIScalePreview);
                // For example, with a start offset of 100 and a press at X=50, moving to X=30
                // scrolls to 100 + (50 - 30) = 120, so the content follows the pointer.
                UIScalePreview.ScrollToHorizontalOffset(_uiPreviewInitialScrollOffsetX + (_uiPreviewInitialPanPosition.X - p.X));
                UIScalePreview.ScrollToVerticalOffset(_uiPreviewInitialScrollOffsetY + (_uiPreviewInitialPanPosition.Y - p.Y));
            }
        }

        private void ScrollViewer1_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            UIScalePreview.ReleaseMouseCapture();
        }

        private void ScrollViewer1_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
        }

        /// <summary>
        /// Marking the preview event handled stops elements inside sender, such as the preview's
        /// scroller, from acting on this wheel turn. A copy with the same device, timestamp and
        /// delta is raised as a bubbling MouseWheel event from sender, so sender and its ancestors
        /// scroll instead.
        /// </summary>
        private new void ScrollingViewBase_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            var previewInputBubbleEvent =
                new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta)
                {
                    RoutedEvent = MouseWheelEvent,
                    Source = e.Source,
                };

            var parent = (UIElement)sender;
            parent.RaiseEvent(previewInputBubbleEvent);
            e.Handled = true;
        }
    }
}
