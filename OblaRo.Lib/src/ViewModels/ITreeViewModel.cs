/*
 * Tree view model that exposes the root, the item list and the context, a drop flag, and a
 * selection-changed event alongside InvalidateSelection.
 */
using OblaRo.Models;

namespace OblaRo.ViewModels;

public interface ITreeViewModel : IViewModel
{
    event EventHandler? SelectionChanged;

    void InvalidateSelection();

    bool IsDropAllowed { get; set; }

    ITreeRoot TreeRoot { get; }

    ITreeItemViewModelList TreeItems { get; }

    ITreeContext ViewModelContext { get; }
}
