namespace OblaRo.ViewModels;

/// <summary>
/// A view model shown in a pane of the dock, which the user can close.
/// </summary>
public interface IDockableViewModel : ICloseableViewModel
{
}
