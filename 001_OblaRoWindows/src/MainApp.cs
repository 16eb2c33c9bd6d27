using OblaRo.Services;

namespace OblaRo.Windows;

/// <summary>
/// Ties the main program's WPF application (App2) to Setup and the Windows app context.
/// </summary>
public abstract class MainApp : WindowsApp<Setup, IWindowsOblaRoContext>
{
}
