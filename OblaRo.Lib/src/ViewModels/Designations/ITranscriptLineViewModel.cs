/*
 * Contract for one transcript line's view model, which wraps a TranscriptLine item with selection
 * and undo support. It carries page and line position, highlighter and designation state, sync
 * timing and search match state. It also raises a MatchInfoChanged event, and callers can trigger
 * a property-change notification directly.
 */
using System;
using OblaRo.Models;

namespace OblaRo.ViewModels.Designations
{
    public interface ITranscriptLineViewModel :
        IItemViewModel<TranscriptLine>, ISelectable, ICanUndo
    {
        event EventHandler MatchInfoChanged;
        void RaisePropertyChanged();
        /// <summary>
        /// Returns a bool for the text search under the case and whole-word options. wrapToNextLine
        /// is optional and defaults to null.
        /// </summary>
        bool TryFindText(string text, bool isCaseSensitive, bool isWholeWord, ITranscriptLineViewModel wrapToNextLine = null);
        /// <summary>
        /// Two flags choose whether the wrapped item is also cloned and whether the copy is deep.
        /// </summary>
        ITranscriptLineViewModel Clone(bool cloneItem, bool deepCopy);
        void SetPageLine(PageLine pageLine);
        int LineIndex { get; set; }
        string Page { get; }
        string PageLine { get; }
        bool ForcePageNumber { get; set; }
        bool HasPause { get; }
        bool IsFirstInSelection { get; set; }
        bool IsFirstInSegment { get; set; }
        bool IsActiveDesignation { get; set; }
        bool HasHighlighter { get; }
        Highlighter Highlighter { get; set; }
        Deposition Deposition { get; }
        DepositionSegment Segment { get; set; }
        Designation Designation { get; set; }
        Link Link { get; set; }
        bool IsTextModified { get; set; }
        bool IsSynced { get; }
        bool IsSyncModified { get; }
        OblaRo.Transcripts.TranscriptLineSyncInfo SyncInfo { get; set; }
        TranscriptSearchMatchInfo MatchInfo { get; set; }
    }
}
