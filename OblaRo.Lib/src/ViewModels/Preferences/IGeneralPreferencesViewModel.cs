namespace OblaRo.ViewModels.Preferences;

/// <summary>
/// The General pane of the preferences.
/// </summary>
public interface IGeneralPreferencesViewModel : IPreferencesPaneViewModel
{
    void HandleUIScaleDefaultClick();
}
