namespace OblaRo.ViewModels.Diagnostics;

/// <summary>
/// A pane that lays out the displays attached to the computer.
/// </summary>
public interface IDisplaysViewModel : IDockableViewModel
{
}
