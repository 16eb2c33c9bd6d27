/*
 * Contract for one row of a media summary, which wraps a media record with selection and undo.
 * Each row carries a category and a source category, media type, display name, and an optional
 * duration and highlighter colour. It also has flags for missing, auto-remapped or unsynched
 * media, plus clipboard copy actions.
 */
using System;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Humanizer;
using MvvmCross;
using MvvmCross.ViewModels;
using OblaRo.Collections;
using OblaRo.Drawing;
using OblaRo.Models;

namespace OblaRo.ViewModels.MediaTrees
{
    public interface IMediaSummaryItemViewModel : IItemViewModel<IMediaRecord>, ISelectable, ICanUndo
    {
        void CopyDurationToClipboard();
        void CopyToClipboard();
        MediaSummaryCategory Category { get; set; }
        MediaSummaryCategory SourceCategory { get; set; }
        MediaType MediaType { get; set; }
        string DisplayName { get; set; }
        bool HasDuration { get; }
        /// <summary>
        /// Nullable, with HasDuration exposed alongside as a read-only check.
        /// </summary>
        TimeSpan? Duration { get; set; }
        bool IsTotal { get; set; }
        bool HasHighlighterColor { get; }
        Color? HighlighterColor { get; set; }
        bool IsFileMissing { get; set; }
        bool IsUnsynchedTranscript { get; set; }
        bool IsFileAutoRemapped { get; set; }
        string OriginalName { get; set; }
    }

    /// <summary>
    /// None is the zero value and so the default for an unset category. Values are implicit, so
    /// inserting one renumbers those after it.
    /// </summary>
    public enum MediaSummaryCategory
    {
        None,
        MissingMedia,
        DocumentCountById,
        DesignationCountByHighlighter,
        Deposition,
        DepositionSegment,
        Duration,
        Link
    }
}
