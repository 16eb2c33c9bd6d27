/*
 * Routes each button click in the auto-sync store view to one method on the bound view model,
 * covering on-demand checkout, wallet top-up, activation with credits or an entitlement, and
 * showing or hiding pricing. Task-returning calls are not awaited; their tasks go to HandleFaulted
 * with the UI log aspect, so every handler returns at once.
 */
using System.Windows;
using OblaRo.Extensions;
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

	/// <summary>
	/// Null when no view model is bound, or when the bound one is not an AutoSyncStoreViewModel, in
	/// which case the null-conditional call makes every handler do nothing.
	/// </summary>
	private AutoSyncStoreViewModel? Store => ViewModel as AutoSyncStoreViewModel;

	/// <summary>
	/// The on-demand checkout has begin, open-in-browser and cancel handlers, each wired to its own
	/// view model method.
	/// </summary>
	private void HandleBeginOnDemandCheckoutClick(object sender, RoutedEventArgs e) => Store?.BeginOnDemandCheckout().HandleFaulted(LogAspect.UI);
	private void HandleOpenOnDemandCheckoutClick(object sender, RoutedEventArgs e) => Store?.OpenOnDemandCheckoutInBrowser().HandleFaulted(LogAspect.UI);
	private void HandleCancelOnDemandCheckoutClick(object sender, RoutedEventArgs e) => Store?.CancelOnDemandCheckout().HandleFaulted(LogAspect.UI);
	private void HandleActivateUsingCreditsClick(object sender, RoutedEventArgs e) => Store?.ActivateProSyncUsingCredits().HandleFaulted(LogAspect.UI);
	/// <summary>
	/// ShowAddToWallet, ShowPricing and HidePricing are called directly, with no HandleFaulted call
	/// on their result.
	/// </summary>
	private void HandleShowAddToWalletClick(object sender, RoutedEventArgs e) => Store?.ShowAddToWallet();
	private void HandleUseWalletFromAnotherLicenseClick(object sender, RoutedEventArgs e) => Store?.UseWalletFromAnotherLicense().HandleFaulted(LogAspect.UI);
	private void HandleUseWalletFromActiveLicenseClick(object sender, RoutedEventArgs e) => Store?.UseWalletFromActiveLicense().HandleFaulted(LogAspect.UI);
	private void HandleActivateUsingEntitlementClick(object sender, RoutedEventArgs e) => Store?.ActivateProSyncUsingEntitlement().HandleFaulted(LogAspect.UI);
	private void HandleShowPricingClick(object sender, RoutedEventArgs e) => Store?.ShowPricing();
	/// <summary>
	/// Add-to-wallet checkout has the same begin, open and cancel handlers as the on-demand
	/// checkout.
	/// </summary>
	private void HandleBeginAddToWalletCheckoutClick(object sender, RoutedEventArgs e) => Store?.BeginAddToWalletCheckout().HandleFaulted(LogAspect.UI);
	private void HandleHidePricingClick(object sender, RoutedEventArgs e) => Store?.HidePricing();
	private void HandleOpenAddToWalletCheckoutClick(object sender, RoutedEventArgs e) => Store?.OpenAddToWalletCheckoutInBrowser().HandleFaulted(LogAspect.UI);
	private void HandleCancelAddToWalletCheckoutClick(object sender, RoutedEventArgs e) => Store?.CancelAddToWalletCheckout().HandleFaulted(LogAspect.UI);
}

public abstract partial class AutoSyncStoreViewBase : ViewBase<IAutoSyncStoreViewModel>;
