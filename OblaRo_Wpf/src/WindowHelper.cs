using System.Linq;
using System.Windows;

using OblaRo.Views;

namespace OblaRo;

/// <summary>
/// Finds the program's windows. Call on the UI thread.
/// </summary>
public static class WindowHelper
{
    /// <summary>
    /// The open main view, else the application's main window.
    /// </summary>
    public static Window? FindMainWindow()
    {
        var application = Application.Current;
        if (application is null)
            return null;

        return application.Windows.OfType<MainView>().FirstOrDefault() ?? application.MainWindow;
    }

    /// <summary>
    /// The window that holds the given element, or null when there is no element or it is in no
    /// window.
    /// </summary>
    public static Window? FindWindow(DependencyObject? element)
    {
        if (element is null)
            return null;

        return element as Window ?? Window.GetWindow(element);
    }
}
