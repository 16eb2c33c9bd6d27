/*
 * Contract for an undoable transcript view model. It exposes observable lines, a nullable top
 * line, and page and search navigation.
 */
using OblaRo.Collections;

namespace OblaRo.ViewModels.Designations
{
    public interface ITranscriptViewModel : IViewModel, ICanUndo
    {
        void GoToSelectedPage();
        void FindNext();
        void FindPrevious();
        IReadOnlyObservableList<ITranscriptLineViewModel> Lines { get; }
        PageLine? TopLine { get; set; }
    }
}
