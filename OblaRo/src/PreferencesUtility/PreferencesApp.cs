namespace OblaRo.Windows.PreferencesUtility;

/// <summary>
/// Interaction logic for App.xaml
/// </summary>
public partial class App : PreferencesApp
{
}

/// <summary>
/// Ties the WPF application to PreferencesSetup and the preferences context.
/// </summary>
public abstract class PreferencesApp : WindowsApp<PreferencesSetup, IPreferencesAppContext>
{
}
