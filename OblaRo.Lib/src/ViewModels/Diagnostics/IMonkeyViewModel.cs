namespace OblaRo.ViewModels.Diagnostics;

/// <summary>
/// A window that runs random operations against the app to test it.
/// </summary>
public interface IMonkeyViewModel : IDialogViewModel
{
}
