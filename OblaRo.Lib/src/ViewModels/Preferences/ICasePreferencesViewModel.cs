namespace OblaRo.ViewModels.Preferences;

/// <summary>
/// The Case pane of the preferences: the case folders and case settings.
/// </summary>
public interface ICasePreferencesViewModel : IPreferencesPaneViewModel
{
    void ResetFolderPath(CaseFolder folder);
}
