/*
 * Code-behind for the registration preferences page: each Default button is forwarded through Pane
 * to the concrete RegistrationPreferencesViewModel, and the returned result goes to HandleFaulted
 * with the UI log aspect.
 */
using System.Windows;
using OblaRo.Extensions;
using OblaRo.ViewModels.Preferences;
using OblaRo.Windows.Views;

namespace OblaRo.Views.Preferences
{
	[ServiceRegistration( ServiceInstanceScope.Singleton )]
	public partial class RegistrationPreferencesView : ScrollingViewBase<IRegistrationPreferencesViewModel>
	{
		/// <summary>
		/// Singleton view; InitializeComponent must run before any XAML-named element is used.
		/// </summary>
		public RegistrationPreferencesView()
		{
			this.InitializeComponent();
		}

		/// <summary>
		/// Null unless the view model is a RegistrationPreferencesViewModel; the three handlers
		/// below then skip the call.
		/// </summary>
		private RegistrationPreferencesViewModel? Pane => this.ViewModel as RegistrationPreferencesViewModel;

		private void HandleFileExtensionsDefaultClick( object sender, RoutedEventArgs e ) => this.Pane?.HandleFileExtensionsDefaultClick().HandleFaulted( LogAspect.UI );

		private void HandleTempFolderDefaultClick( object sender, RoutedEventArgs e ) => this.Pane?.HandleTempFolderDefaultClick().HandleFaulted( LogAspect.UI );

		private void HandleSettingsFilePathDefaultClick( object sender, RoutedEventArgs e ) => this.Pane?.HandleSettingsFilePathDefaultClick().HandleFaulted( LogAspect.UI );
	}
}
