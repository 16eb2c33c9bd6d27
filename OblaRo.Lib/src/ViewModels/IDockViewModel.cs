namespace OblaRo.ViewModels;

/// <summary>
/// The dock of the main window, which holds the dockable panes.
/// </summary>
public interface IDockViewModel : IViewModel
{
}
