namespace OblaRo.ViewModels.Diagnostics;

/// <summary>
/// A pane showing the selected records and presented content.
/// </summary>
public interface ISelectionsViewModel : IDockableViewModel
{
}
