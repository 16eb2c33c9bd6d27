/*
 * Contract for a dockable transcript viewer. It exposes transcript lines and selection state,
 * copies selected text with or without page and line, publishes the selection as video and adds it
 * as a scene record.
 */
using System.Threading.Tasks;
using OblaRo.Collections;
using OblaRo.Models;

namespace OblaRo.ViewModels.Designations
{
    public interface ITranscriptViewerViewModel : IDockableViewModel
    {
        void CopySelectedText(bool includePageLine);
        void GoToSelectedPage();
        void FindNext();
        void FindPrevious();
        Task PublishSelectionAsVideo();
        /// <summary>
        /// Overloaded, and the other form takes scrollTo explicitly.
        /// </summary>
        Task<ISceneRecord> AddSelection();
        Task<ISceneRecord> AddSelection(bool scrollTo);
        /// <summary>
        /// Returns the selected lines and their deposition through out parameters, with the bool
        /// reporting success.
        /// </summary>
        bool TryGetSelection(out IReadOnlyArray<ITranscriptLineViewModel> lines, out Deposition deposition);
        bool HasActiveDeposition { get; }
        bool HasContiguousSelectedLines { get; }
        bool HasSelectedLines { get; }
        bool HasSelectedLinesAndSelectedScript { get; }
        IReadOnlyArray<ITranscriptLineViewModel> TranscriptLines { get; }
        ITranscriptLineViewModel TranscriptTopLine { get; set; }
    }
}
