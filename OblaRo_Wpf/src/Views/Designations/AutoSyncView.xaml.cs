/*
 * Routes sync button clicks to the bound view model, handing tasks to HandleFaulted with the UI
 * log aspect instead of awaiting them.
 */
using System.Windows;
using OblaRo.Extensions;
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

	/// <summary>
	/// Null unless the bound view model is an AutoSyncViewModel; handlers using it then do nothing.
	/// </summary>
	private AutoSyncViewModel? Sync => ViewModel as AutoSyncViewModel;

	private void HandleStartSyncAllClick(object sender, RoutedEventArgs e) => Sync?.StartSyncAll().HandleFaulted(LogAspect.UI);

	private void HandleStartSyncSelectedClick(object sender, RoutedEventArgs e) => Sync?.StartSyncSelected().HandleFaulted(LogAspect.UI);

	private void HandleShowBeginSyncClick(object sender, RoutedEventArgs e) => Sync?.ShowBeginSync();

	private void HandleDequeueSyncClick(object sender, RoutedEventArgs e) => Sync?.DequeueSync().HandleFaulted(LogAspect.UI);

	/// <summary>
	/// Goes through the interface rather than Sync, so stopping works with any bound
	/// IAutoSyncViewModel.
	/// </summary>
	private void HandleStopSyncClick(object sender, RoutedEventArgs e) => ViewModel?.StopSync().HandleFaulted(LogAspect.UI);

	private void HandleManageProSyncCreditsClick(object sender, RoutedEventArgs e) => Sync?.ManageProSyncCredits().HandleFaulted(LogAspect.UI);
}

public abstract partial class AutoSyncViewBase : ViewBase<IAutoSyncViewModel>;
