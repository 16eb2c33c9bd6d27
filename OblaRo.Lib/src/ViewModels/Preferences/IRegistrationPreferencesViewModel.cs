namespace OblaRo.ViewModels.Preferences;

/// <summary>
/// The Registration pane of the preferences: the licence and the user's details.
/// </summary>
public interface IRegistrationPreferencesViewModel : IPreferencesPaneViewModel
{
}
