namespace OblaRo.ViewModels.Designations;

/// <summary>
/// The docked pane listing the depositions' transcript sync status and running their automatic
/// sync.
/// </summary>
public interface ITranscriptSyncStatusViewModel : IDockableViewModel
{
}
