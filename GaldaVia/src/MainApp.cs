using OblaRo.Services;

namespace OblaRo.Windows;

/// <summary>
/// Ties the main program's WPF application (App2) to Setup and the Windows app context. It stands
/// in GaldaVia, beside WindowsApp and Setup, so App2.xaml's root is a type of a referenced assembly
/// and its markup compile needs no temporary assembly of the main program.
/// </summary>
public abstract class MainApp : WindowsApp<Setup, IWindowsOblaRoContext>
{
}
