namespace OblaRo.ViewModels.Diagnostics;

/// <summary>
/// A dialog listing the messages of an import.
/// </summary>
public interface IImportStatusViewModel : IDialogViewModel
{
}
