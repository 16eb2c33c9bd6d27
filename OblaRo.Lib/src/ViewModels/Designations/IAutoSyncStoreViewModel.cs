/*
 * Store view model with an async refresh of its data and of a wallet balance, the pro-sync hours,
 * and settable add-to-wallet visibility and amount.
 */
namespace OblaRo.ViewModels.Designations;

public interface IAutoSyncStoreViewModel : IViewModel
{
    event EventHandler? ProSyncActivated;

    Task Refresh();

    Task<bool> RefreshWalletBalance();

    decimal ProSyncHours { get; }

    bool IsAddToWalletVisible { get; set; }

    int AddToWalletAmount { get; set; }
}
