/*
 * Fixes DialogViewBase to ITextPromptDialogViewModel as a non-generic base for the view.
 */
using OblaRo.ViewModels;

namespace OblaRo.Views
{
    public abstract class TextPromptDialogViewBase : DialogViewBase<ITextPromptDialogViewModel>
    {
    }
}
