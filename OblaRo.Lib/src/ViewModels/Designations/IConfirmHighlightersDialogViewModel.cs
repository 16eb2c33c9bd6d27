/*
 * Describes the state of a dialog that confirms highlighter changes. It holds caption texts, two
 * yes/no choices and a list of highlighter items.
 */
using OblaRo.Collections;
using OblaRo.Models;

namespace OblaRo.ViewModels.Designations
{
    public interface IConfirmHighlightersDialogViewModel : IDialogViewModel, IOkCancelCaptionConfig
    {
        string  DeletedHighlightersCaption  { get; set; }
        string  AssociatedScriptsCaption    { get; set; }
        string  AffectedDesignationsCaption { get; set; }

        bool    AssignHighlighter           { get; set; }
        bool    DeleteDesignations          { get; set; }

        ObservableList<IItemViewModel<Highlighter>>  Highlighters  { get; }

        /// <summary>
        /// The type is nullable, so the dialog can have no highlighter selected.
        /// </summary>
        IItemViewModel<Highlighter>?    SelectedHighlighter { get; set; }
    }
}
