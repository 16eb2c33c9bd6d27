/*
 * View for IAutoSyncSettingsViewModel, built on ViewBase rather than DialogViewBase. Its
 * constructor only loads the XAML markup.
 */
using OblaRo.ViewModels.Designations;
using OblaRo.Windows.Views;

namespace OblaRo.Views.Designations;

[ServiceRegistration(ServiceInstanceScope.Transient)]
public partial class AutoSyncSettingsView : AutoSyncSettingsViewBase
{
	public AutoSyncSettingsView()
	{
		InitializeComponent();
	}
}

public abstract partial class AutoSyncSettingsViewBase : ViewBase<IAutoSyncSettingsViewModel>;
