using OblaRo.ViewModels.Designations;
using OblaRo.Windows.Views;

namespace OblaRo.Views.Designations;

[ServiceRegistration(ServiceInstanceScope.Transient)]
public partial class AutoSyncView : AutoSyncViewBase
{
	/// <summary>
	/// Plain auto-sync status view, created anew each time it is resolved.
	/// </summary>
	public AutoSyncView()
	{
		InitializeComponent();
	}
}

public abstract partial class AutoSyncViewBase : ViewBase<IAutoSyncViewModel>;
