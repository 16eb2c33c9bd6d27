namespace OblaRo.ViewModels.Preferences;

/// <summary>
/// The Diagnostics pane of the preferences: logging and the log file.
/// </summary>
public interface IDiagnosticsPreferencesViewModel : IPreferencesPaneViewModel
{
    Task HandleOpenLogFileLocationClick();
}
