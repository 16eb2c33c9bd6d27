namespace OblaRo.ViewModels.Designations;

/// <summary>
/// Dialog that edits the case's designation highlighters.
/// </summary>
public interface IEditHighlightersViewModel : IDialogViewModel
{
}
