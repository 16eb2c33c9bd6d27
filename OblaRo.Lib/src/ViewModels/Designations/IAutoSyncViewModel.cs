/*
 * Auto-sync view model that starts, stops and refreshes sync for a selected deposition, reports
 * its progress as an AutoSyncStatus and exposes the transcript syncher model.
 */
using OblaRo.Models;

namespace OblaRo.ViewModels.Designations;

public interface IAutoSyncViewModel : IViewModel
{
    Task StartSync();

    Task StopSync();

    Task Refresh();

    Deposition SelectedDeposition { get; }

    ITranscriptSyncherViewModel SyncherModel { get; }

    AutoSyncStatus Status { get; }

    /// <summary>
    /// Nullable, so besides true and false it can hold no override at all.
    /// </summary>
    bool? IsProSyncStoreVisibleOverride { get; set; }
}
