namespace OblaRo.ViewModels.Preferences;

/// <summary>
/// The Media Bar pane of the preferences.
/// </summary>
public interface IMediaBarPreferencesViewModel : IPreferencesPaneViewModel
{
}
