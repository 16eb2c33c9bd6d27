/*
 * Non-generic base that gives the transcript info dialog its IEditTranscriptInfoViewModel type.
 */
namespace OblaRo.Windows.Views.Designations;

using OblaRo.ViewModels.Designations;

public class EditTranscriptInfoViewBase : DialogViewBase<IEditTranscriptInfoViewModel>
{
}
