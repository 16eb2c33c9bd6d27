/*
 * Code-behind for the presentation preferences page. Wheel input is redirected to the page's
 * ScrollViewer. A double-click in the colour preset list opens the hotkey editor through the view
 * model interface. Each Default button goes through Pane to the concrete
 * PresentationPreferencesViewModel.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using OblaRo.Extensions;
using OblaRo.ViewModels.Preferences;
using OblaRo.Windows.Views;

namespace OblaRo.Views.Preferences
{
	[ServiceRegistration( ServiceInstanceScope.Singleton )]
	public partial class PresentationPreferencesView : ScrollingViewBase<IPresentationPreferencesViewModel>
	{
		public PresentationPreferencesView()
		{
			this.InitializeComponent();
		}

		/// <summary>
		/// Re-raises the wheel as a plain MouseWheel on the ScrollViewer so the whole page scrolls
		/// even when a child control would otherwise consume it.
		/// </summary>
		private void ScrollingViewBase_PreviewMouseWheel( object sender, MouseWheelEventArgs e )
		{
			// A new args object is built because the original carries the PreviewMouseWheel event.
			// Device, timestamp and delta are copied so the scroll distance matches; a delta of
			// 120 stays 120.
			var scrollEventArgs = new MouseWheelEventArgs( e.MouseDevice, e.Timestamp, e.Delta );
			// MouseWheelEvent is the bubbling event a ScrollViewer scrolls on, so raising it on
			// the sender scrolls the page.
			scrollEventArgs.RoutedEvent	= UIElement.MouseWheelEvent;
			// Keeping the original Source lets handlers see which element was under the pointer.
			scrollEventArgs.Source		= e.Source;
			((ScrollViewer) sender).RaiseEvent( scrollEventArgs );
			// Handled stops the original preview from reaching inner controls, so they never
			// scroll on their own.
			e.Handled = true;
		}

		/// <summary>
		/// Null when the view model is missing or is not the concrete
		/// PresentationPreferencesViewModel; every Default handler then does nothing.
		/// </summary>
		private PresentationPreferencesViewModel? Pane => this.ViewModel as PresentationPreferencesViewModel;

		/// <summary>
		/// A double-click on a colour preset opens the hotkey editor for its command.
		/// </summary>
		private void HandleColorPresetDoubleClick( object sender, MouseButtonEventArgs e )
		{
			// The sender must be a ListBox or the cast throws. With no selection or a non-hotkey
			// item, nothing opens. Uses the interface ViewModel rather than Pane.
			if( ((ListBox) sender).SelectedItem is CommandHotkeyViewModel hotkey )
				this.ViewModel?.EditHotkey( hotkey ).HandleFaulted( LogAspect.UI );
		}

		private void HandlePresentationDefaultClick( object sender, RoutedEventArgs e ) => this.Pane?.HandlePresentationDefaultClick().HandleFaulted( LogAspect.UI );
		private void HandleToolbarAndStatusBarDefaultClick( object sender, RoutedEventArgs e ) => this.Pane?.HandleToolbarAndStatusBarDefaultClick().HandleFaulted( LogAspect.UI );
		private void HandleMediaLayoutDefaultClick( object sender, RoutedEventArgs e ) => this.Pane?.HandleMediaLayoutDefaultClick().HandleFaulted( LogAspect.UI );
		private void HandleAnnotationsDefaultClick( object sender, RoutedEventArgs e ) => this.Pane?.HandleAnnotationsDefaultClick().HandleFaulted( LogAspect.UI );
		private void HandleNudgeDegreesDefaultClick( object sender, RoutedEventArgs e ) => this.Pane?.HandleNudgeDegreesDefaultClick().HandleFaulted( LogAspect.UI );
		/// <summary>
		/// Unlike the five handlers above, these call the view model without HandleFaulted.
		/// </summary>
		private void HandlePresentationBorderDefaultClick( object sender, RoutedEventArgs e ) => this.Pane?.HandlePresentationBorderDefaultClick();
		private void HandleSplitScreenGapDefaultClick( object sender, RoutedEventArgs e ) => this.Pane?.HandleSplitScreenGapDefaultClick();
		private void HandleScrollingPageGapDefaultClick( object sender, RoutedEventArgs e ) => this.Pane?.HandleScrollingPageGapDefaultClick();
		private void HandlePresentationUndoHistoryDefaultClick( object sender, RoutedEventArgs e ) => this.Pane?.HandlePresentationUndoHistoryDefaultClick();
		private void HandleRenderQualityDefaultClick( object sender, RoutedEventArgs e ) => this.Pane?.HandleRenderQualityDefaultClick();
		private void HandlePresentationMaxVerticalResolutionDefaultClick( object sender, RoutedEventArgs e ) => this.Pane?.HandlePresentationMaxVerticalResolutionDefaultClick();
		private void HandleCaptureVerticalResolutionDefaultClick( object sender, RoutedEventArgs e ) => this.Pane?.HandleCaptureVerticalResolutionDefaultClick();
		private void HandleMediaMaxPixelCountDefaultClick( object sender, RoutedEventArgs e ) => this.Pane?.HandleMediaMaxPixelCountDefaultClick();
	}
}
