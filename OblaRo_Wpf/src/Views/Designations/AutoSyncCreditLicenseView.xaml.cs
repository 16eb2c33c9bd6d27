/*
 * Dialog view for IAutoSyncCreditLicenseViewModel. The constructor only loads the XAML, and the
 * non-generic abstract base closes DialogViewBase over that interface.
 */
using System.Windows.Threading;
using OblaRo.ViewModels.Designations;
using OblaRo.Windows.Views;

namespace OblaRo.Views.Designations;

[ServiceRegistration(ServiceInstanceScope.Transient)]
public partial class AutoSyncCreditLicenseView : AutoSyncCreditLicenseViewBase
{
	public AutoSyncCreditLicenseView()
	{
		InitializeComponent();
	}
}

public abstract partial class AutoSyncCreditLicenseViewBase : DialogViewBase<IAutoSyncCreditLicenseViewModel>;
