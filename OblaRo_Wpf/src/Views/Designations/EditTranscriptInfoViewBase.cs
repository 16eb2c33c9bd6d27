/*
 * Base class that binds its dialog view to the transcript-info editing view model interface.
 */
using OblaRo.ViewModels.Designations;

namespace OblaRo.Views.Designations;

public class EditTranscriptInfoViewBase
: DialogViewBase<IEditTranscriptInfoViewModel> {
}
