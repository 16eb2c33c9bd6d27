/*
 * Confirmation dialog model for removing highlighters: three caption strings describe the effect,
 * two flags hold the user's choices, and a list of highlighter items backs SelectedHighlighter.
 */
using OblaRo.Collections;
using OblaRo.Models;

namespace OblaRo.ViewModels.Designations;

public interface IConfirmRemoveHighlightersViewModel : IDialogViewModel
{
    string DeletedHighlightersCaption { get; set; }

    string AssociatedScriptsCaption { get; set; }

    string AffectedDesignationsCaption { get; set; }

    bool AssignHighlighter { get; set; }

    bool DeleteDesignations { get; set; }

    /// <summary>
    /// Get-only, so callers change the list's contents rather than replace the list.
    /// </summary>
    ObservableList<IItemViewModel<Highlighter>> Highlighters { get; }

    IItemViewModel<Highlighter> SelectedHighlighter { get; set; }
}
