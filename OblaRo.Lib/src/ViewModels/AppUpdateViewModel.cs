/*
 * Holds the update dialog's state: the list of available updates, the one the user has selected,
 * and the release track when it differs from the default. When the view appears, it sets
 * IsUpdateAvailable from whether any listed update is an upgrade, and it copies a non-default
 * track from the updater settings. Changing the selection raises notifications for the derived
 * version text, release notes and selection flag, so bound views refresh together.
 * SuppressSelected marks the selection as suppressed and closes with No, while
 * ShowSelectedReleaseNotes opens the selected update's info link.
 */
using CommunityToolkit.Mvvm.ComponentModel;

using OblaRo.Collections;
using OblaRo.Models;

namespace OblaRo.ViewModels;

[ServiceRegistration(ServiceInstanceScope.InstancePerDependency, typeof(IAppUpdateViewModel))]
public class AppUpdateViewModel : DialogViewModelBase, IAppUpdateViewModel
{
    private IReadOnlyArray<AppUpdate> _appUpdates = ReadOnlyArray<AppUpdate>.Empty;
    private AppUpdate _selectedAppUpdate;
    private bool _isUpdateAvailable;
    private string _releaseTrack;

    public AppUpdateViewModel(IViewModelContext viewModelContext)
        : base(viewModelContext)
    {
        DisplayName = "Update";
    }

    public void SuppressSelected()
    {
        // The flag is set before TryClose, so it is already true when the No result is delivered.
        SuppressSelectedAppUpdate = true;
        TryClose(DialogResult.No);
    }

    public async Task ShowSelectedReleaseNotes()
    {
        var url = SelectedAppUpdate?.InfoUri;
        // Nothing is opened when there is no selection or the selection has no InfoUri.
        if (url == null)
        {
            return;
        }

        await Commands.OpenInBrowser.Execute(url);
    }

    protected override void OnViewAppearing()
    {
        base.OnViewAppearing();

        IsUpdateAvailable = AppUpdates.Any(u => u.IsUpgrade);

        var releaseTrack = AppSettings.Updater.ReleaseTrack;

        // Only a non-default track is copied, so with the default track ReleaseTrack stays unset
        // and IsNonDefaultTrack is false.
        if (releaseTrack != Constants.ReleaseTrackDefault)
        {
            ReleaseTrack = releaseTrack;
        }
    }

    public bool IsNonDefaultTrack => !string.IsNullOrEmpty(ReleaseTrack);

    public string ReleaseTrack
    {
        get => _releaseTrack;
        set
        {
            // An unchanged value returns early, so the dependent IsNonDefaultTrack notification
            // fires only on a real change.
            if (!Notifier.SetProperty(ref _releaseTrack, value, out _))
            {
                return;
            }

            OnPropertyChanged(nameof(IsNonDefaultTrack));
            OnPropertyChanged(nameof(ReleaseTrack));
        }
    }

    public bool SuppressSelectedAppUpdate { get; set; }

    public bool HasAppUpdate => !AppUpdates.IsEmpty;
    public bool IsUpdateAvailable 
    {
        get => _isUpdateAvailable;
        set => Notifier.SetProperty(ref _isUpdateAvailable, value);
    }

    public AppUpdate SelectedAppUpdate
    {
        get => _selectedAppUpdate;
        set
        {
            if (!Notifier.SetProperty(ref _selectedAppUpdate, value, out var oldvalue))
            {
                return;
            }

            OnPropertyChanged(nameof(SelectedAppUpdateFriendlyVersion));
            OnPropertyChanged(nameof(SelectedAppUpdateReleaseNotes));
            OnPropertyChanged(nameof(HasSelectedAppUpdate));
            OnPropertyChanged(nameof(SelectedAppUpdate));
        }
    }

    /// <summary>
    /// The fallback text is shown when no update is selected or the selection has no notes.
    /// </summary>
    public string SelectedAppUpdateReleaseNotes => SelectedAppUpdate?.ReleaseNotes ?? "nothing selected";

    public string SelectedAppUpdateFriendlyVersion
    {
        get
        {
            // Example: the app runs 2.1 and the update is "2.0" marked latest, so the current
            // version is higher and the text is "v2.0". With the app at 2.0, the same update gives
            // "Latest Version". A null or unparsable version gives "Unknown".
            var appUpdate = SelectedAppUpdate;

            // get version object from [appUpdate] if possible
            if (!Version.TryParse(appUpdate?.Version, out var appVersion))
            {
                return "Unknown";
            }

            // determine if current application version is higher....developer version
            var isCurrentVersionHigher = OblaRoContext.Version > appVersion;

            // is this app update the latest
            var isLatest = appUpdate.IsLatest;

            // latest and not a developer version?
            if (isLatest && !isCurrentVersionHigher)
            {
                return "Latest Version";
            }

            return "v" + appVersion?.ToString();
        }
    }

    public IReadOnlyArray<AppUpdate> AppUpdates
    {
        get => _appUpdates;
        set
        {
            Notifier.SetProperty(ref _appUpdates, value);
            // HasAppUpdate is notified on every set, because the result of SetProperty is not
            // checked here.
            OnPropertyChanged(nameof(HasAppUpdate));
        }
    }

    public bool HasSelectedAppUpdate => SelectedAppUpdate != null;
}
