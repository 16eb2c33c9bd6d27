/*
 * Dialog model for editing transcript text, with lines in an observable list, an optional
 * deposition and designation, a top line, find-next and find-previous, and go-to-page navigation.
 */
using OblaRo.Collections;
using OblaRo.Models;
using OblaRo.Transcripts;

namespace OblaRo.ViewModels.Designations;

public interface IEditTranscriptTextViewModel : IDialogViewModel
{
    void GoToSelectedPage();

    void FindNext();

    void FindPrevious();

    ObservableList<ITranscriptLineViewModel> Lines { get; }

    Deposition? Deposition { get; set; }

    Designation? Designation { get; set; }

    /// <summary>
    /// Nullable PageLine, so no top line may be set.
    /// </summary>
    PageLine? TopLine { get; set; }
}
