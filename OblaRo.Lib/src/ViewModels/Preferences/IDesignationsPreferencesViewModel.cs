namespace OblaRo.ViewModels.Preferences;

/// <summary>
/// The Designations pane of the preferences.
/// </summary>
public interface IDesignationsPreferencesViewModel : IPreferencesPaneViewModel
{
    void ResetTranscriptTextLineSpacing();
}
