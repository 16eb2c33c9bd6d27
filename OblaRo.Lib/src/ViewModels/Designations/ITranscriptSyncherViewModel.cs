/*
 * Contract for the transcript syncing dialog, which is also a canvas view model with a canvas
 * context. It holds transcript lines, segments and deposition choices. It exposes async timecode
 * editing (set, clear, step and edit), playback and seeking, line navigation and find. Sync
 * validation feeds the SyncProblems list, and saving is tracked by HasUnsavedChanges.
 */
using OblaRo.Services;
using System;
using System.Threading.Tasks;
using OblaRo.Collections;
using OblaRo.Drawing;
using OblaRo.Models;

namespace OblaRo.ViewModels.Designations
{
    public interface ITranscriptSyncherViewModel :
        IDialogViewModel, ICanvasViewModel, IHasCanvasContext
    {
        Task ReloadTranscriptLines();
        Task SaveTranscript();
        /// <summary>
        /// bringIntoView defaults to false, so callers must ask for scrolling explicitly.
        /// </summary>
        void SelectLine(ITranscriptLineViewModel line, bool bringIntoView = false);
        Task SeekToSelectedLine();
        void SelectPreviousTranscriptLine();
        void SelectNextTranscriptLine();
        void IncreasePlaybackSpeed();
        void DecreasePlaybackSpeed();
        void GoToSelectedPage();
        void FindNext();
        void FindPrevious();
        Task SetTimecode();
        Task ClearTimecode();
        /// <summary>
        /// delta is a signed TimeSpan, so a negative value steps the other way.
        /// </summary>
        Task StepTimecode(TimeSpan delta);
        Task ValidateSync();
        void ResetFilters();
        Task Play();
        Task Pause();
        Task EditTimecode(ITranscriptLineViewModel vm);
        void SetTranscriptMiddleLine(ITranscriptLineViewModel line);
        IReadOnlyArray<ITranscriptLineViewModel> SelectedTranscriptLines { get; }
        IReadOnlyArray<ITranscriptSegmentViewModel> Segments { get; }
        IReadOnlyArray<ITranscriptLineViewModel> TranscriptLines { get; }
        ITranscriptLineViewModel TranscriptTopLine { get; set; }
        ITranscriptLineViewModel TranscriptBottomLine { get; set; }
        IReadOnlyArray<RecordOption<Deposition>> Depositions { get; }
        Deposition SelectedDeposition{ get; }
        bool SuppressInstructions { get; set; }
        bool ShowInstructions { get; set; }
        bool HasUnsavedChanges { get; set; }
        /// <summary>
        /// An ObservableList rather than a read-only array like the other collections here, so its
        /// contents can change in place.
        /// </summary>
        ObservableList<ITranscriptSyncProblemViewModel> SyncProblems { get; }
        bool HasSyncProblems { get; }
    }
}
