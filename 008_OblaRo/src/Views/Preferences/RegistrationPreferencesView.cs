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
	}
}
