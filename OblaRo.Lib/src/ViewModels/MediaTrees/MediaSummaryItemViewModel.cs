/*
 * View model for one row of a media summary. It holds a media record's category, type, duration,
 * highlighter colour and file-state flags, and exposes derived display values for binding. Each
 * setter raises notifications only when Notifier.SetProperty reports a change. Setters of values
 * that other properties read also raise notifications for those properties. Two methods copy the
 * shown duration or name to the view model context's clipboard.
 */
using System;
using OblaRo.Drawing;
using OblaRo.Extensions;
using OblaRo.Models;

namespace OblaRo.ViewModels.MediaTrees
{
    [ServiceRegistration(ServiceInstanceScope.InstancePerDependency, typeof(IMediaSummaryItemViewModel))]
    public class MediaSummaryItemViewModel : ItemViewModel<IMediaRecord>, IMediaSummaryItemViewModel
    {
        private TimeSpan? _duration;
        private bool _isTotal;
        private MediaType _mediaType;
        private Color? _highlighterColor;
        private MediaSummaryCategory _category;
        private MediaSummaryCategory _sourceCategory;
        private bool _isFileMissing;
        private bool _isFileAutoRemapped;
        private string? _originalName;
        private bool _isUnsynchedTranscript;

        public MediaSummaryItemViewModel(IViewModelContext viewModelContext)
            : base(viewModelContext) { }

        public virtual void CopyDurationToClipboard()
        {
            // The pattern match skips the copy when the text is null, but an empty string still
            // passes.
            if (DurationText is string s)
                ViewModelContext.Clipboard.Set(s);
        }

        public virtual void CopyToClipboard()
        {
            // Likewise, nothing is copied when DisplayName is null.
            if (DisplayName is string s)
                ViewModelContext.Clipboard.Set(s);
        }

        /// <summary>
        /// Each of these setters notifies only when SetProperty reports that the value changed, so
        /// assigning the same value again raises nothing.
        /// </summary>
        public MediaSummaryCategory Category { get => _category; set { if (Notifier.SetProperty(ref _category, value, out _, true)) OnPropertyChanged(nameof(Category)); } }
        public MediaSummaryCategory SourceCategory { get => _sourceCategory; set { if (Notifier.SetProperty(ref _sourceCategory, value, out _, true)) OnPropertyChanged(nameof(SourceCategory)); } }
        public MediaType MediaType { get => _mediaType; set { if (Notifier.SetProperty(ref _mediaType, value, out _, true)) OnPropertyChanged(nameof(MediaType)); } }

        public TimeSpan? Duration
        {
            get => _duration;
            set
            {
                if (!Notifier.SetProperty(ref _duration, value, out _, true))
                    return;

                // DurationText and HasDuration are computed from Duration, so bindings to them are
                // told to refresh along with Duration itself.
                OnPropertyChanged(nameof(DurationText));
                OnPropertyChanged(nameof(HasDuration));
                OnPropertyChanged(nameof(Duration));
            }
        }

        public bool HasDuration => Duration.HasValue;
        /// <summary>
        /// Example: with Duration null and IsUnsynchedTranscript false the text is empty. With
        /// IsUnsynchedTranscript true, the fixed dash placeholder replaces any duration.
        /// </summary>
        public string? DurationText => IsUnsynchedTranscript ? "––:––:––" : Duration?.ToDurationString() ?? string.Empty;
        public bool IsTotal { get => _isTotal; set { if (Notifier.SetProperty(ref _isTotal, value, out _, true)) OnPropertyChanged(nameof(IsTotal)); } }
        public bool HasHighlighterColor => HighlighterColor is not null;

        public Color? HighlighterColor
        {
            get => _highlighterColor;
            set
            {
                if (!Notifier.SetProperty(ref _highlighterColor, value, out _, true))
                    return;

                // HasHighlighterColor is computed from this value, so its notification is raised
                // alongside it.
                OnPropertyChanged(nameof(HasHighlighterColor));
                OnPropertyChanged(nameof(HighlighterColor));
            }
        }

        /// <summary>
        /// No other property reads the file-state flags or OriginalName, so each of these raises
        /// only its own notification.
        /// </summary>
        public bool IsFileMissing { get => _isFileMissing; set { if (Notifier.SetProperty(ref _isFileMissing, value, out _, true)) OnPropertyChanged(nameof(IsFileMissing)); } }
        public bool IsFileAutoRemapped { get => _isFileAutoRemapped; set { if (Notifier.SetProperty(ref _isFileAutoRemapped, value, out _, true)) OnPropertyChanged(nameof(IsFileAutoRemapped)); } }
        public string? OriginalName { get => _originalName; set { if (Notifier.SetProperty(ref _originalName, value, out _, true)) OnPropertyChanged(nameof(OriginalName)); } }
        /// <summary>
        /// Setting this also raises a change for DurationText, because DurationText reads
        /// it.
        /// </summary>
        public bool IsUnsynchedTranscript { get => _isUnsynchedTranscript; set { if (Notifier.SetProperty(ref _isUnsynchedTranscript, value, out _, true)) { OnPropertyChanged(nameof(DurationText)); OnPropertyChanged(nameof(IsUnsynchedTranscript)); } } }
    }
}
