using OblaRo.ViewModels.Designations;
using OblaRo.Windows.Views;

namespace OblaRo.Views.Designations;

[ServiceRegistration(ServiceInstanceScope.Transient)]
public partial class AutoSyncStoreView : AutoSyncStoreViewBase
{
	/// <summary>
	/// Plain view for the auto-sync store; transient, so no state carries over between openings.
	/// </summary>
	public AutoSyncStoreView()
	{
		InitializeComponent();
	}
}

public abstract partial class AutoSyncStoreViewBase : ViewBase<IAutoSyncStoreViewModel>;
