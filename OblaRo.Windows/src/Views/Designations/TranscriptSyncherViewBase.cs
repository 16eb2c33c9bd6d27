/*
 * Non-generic abstract base that gives the synchroniser dialog its ITranscriptSyncherViewModel
 * type.
 */
namespace OblaRo.Windows.Views.Designations;

using OblaRo.ViewModels.Designations;

public abstract class TranscriptSyncherViewBase : DialogViewBase<ITranscriptSyncherViewModel>
{
}
