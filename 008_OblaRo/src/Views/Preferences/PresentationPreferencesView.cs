using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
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
			var scrollEventArgs = new MouseWheelEventArgs( e.MouseDevice, e.Timestamp, e.Delta );
			scrollEventArgs.RoutedEvent	= UIElement.MouseWheelEvent;
			scrollEventArgs.Source		= e.Source;
			((ScrollViewer) sender).RaiseEvent( scrollEventArgs );
			// Handled stops the original preview from reaching inner controls, so they never
			// scroll on their own.
			e.Handled = true;
		}
	}
}
