/*
 * Abstract base that binds its dialog view to the transcript-text editing view model interface.
 */
using OblaRo.ViewModels.Designations;
using OblaRo.Windows.Views;

namespace OblaRo.Views.Designations;

public abstract class EditTranscriptTextViewBase
: DialogViewBase<IEditTranscriptTextViewModel> {
}
