namespace OblaRo.ViewModels;

/// <summary>
/// A dialog that asks the user for a line of text.
/// </summary>
public interface ITextPromptDialogViewModel : IPromptDialogViewModel
{
}
