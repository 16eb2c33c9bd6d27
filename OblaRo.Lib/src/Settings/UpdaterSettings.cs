/*
 * Stores the updater's preferences: whether to check for updates at launch, which release track to
 * follow, and which versions the user chose to skip. The constructor applies the defaults. CopyTo
 * and IsEquivalent cover the same three values and do not call a base version.
 */
using OblaRo.Collections;
using OblaRo.Extensions;


namespace OblaRo.Settings;


public class UpdaterSettings : Settings<UpdaterSettings>
{
  public UpdaterSettings() : base()
  {
    // SetDefaults is sealed, so this constructor call always runs the body below.
    SetDefaults();
  }


  public override sealed void SetDefaults()
  {
    SuppressedUpdateVersions.Clear();
    CheckForUpdatesAtLaunch = true;
    ReleaseTrack            = Constants.ReleaseTrackDefault;
  }


  public override bool IsEquivalent(object other, Tolerance tolerance)
  {
    if (other is not UpdaterSettings updaterOther) return false;

    // SequenceEqual is order-sensitive: a list holding "a","b" and one holding "b","a" are not
    // equivalent. The tolerance is not used.
    if (!updaterOther.SuppressedUpdateVersions.SequenceEqual(SuppressedUpdateVersions)) return false;
    if (updaterOther.ReleaseTrack != ReleaseTrack) return false;
    if (updaterOther.CheckForUpdatesAtLaunch != CheckForUpdatesAtLaunch) return false;

    return true;
  }


  public override void CopyTo(UpdaterSettings destination, bool deepCopy = false)
  {
    // The destination keeps its own list instance because the property has no setter; only its
    // items are filled from this list, and strings need no deep copy.
    destination.SuppressedUpdateVersions.SetItems(SuppressedUpdateVersions.ReadOnly);
    destination.ReleaseTrack            = ReleaseTrack;
    destination.CheckForUpdatesAtLaunch = CheckForUpdatesAtLaunch;
  }




  // A list of updater versions, in string form, that the user has chosen to skip updating, and
  // are therefore suppressed in prompts
  public ObservableList<string> SuppressedUpdateVersions { get; } = [];


  /////////////////////////////////////////////////////////////////
  //
  // Settings
  //

  // The check for updates setting
  private bool _checkForUpdatesAtLaunch;
  public bool CheckForUpdatesAtLaunch
  {
    get { return _checkForUpdatesAtLaunch; }
    set { Notifier.SetProperty(ref _checkForUpdatesAtLaunch, value); }
  }

  // The updater channel setting
  private string _releaseTrack;
  public string ReleaseTrack
  {
    get { return _releaseTrack; }
    set { Notifier.SetProperty(ref _releaseTrack, value); }
  }
}
