using OblaRo.Services;

namespace OblaRo.Windows.PreferencesUtility;

/// <summary>
/// The application context of the Preferences Utility.
/// </summary>
public interface IPreferencesAppContext : IWindowsOblaRoContext
{
}
