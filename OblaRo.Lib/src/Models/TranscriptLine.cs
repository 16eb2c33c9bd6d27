using OblaRo.Data;

namespace OblaRo.Models
{
    /// <summary>
    /// One line of a transcript: its page and line, its Q/A prefix and text, and the stretch of
    /// its video segment (VideoId) it was synchronised to, in seconds.
    /// </summary>
    public class TranscriptLine : SerializableObject<TranscriptLine>
    {
        private int _page;
        private int _line;
        private int _index;
        private int _videoId;
        private string _prefix = string.Empty;
        private string _text = string.Empty;
        private bool _isEdited;
        private bool _isSynced;
        private bool _isRedacted;
        private double _videoStart;
        private double _videoStop;
        private float? _syncScore;

        public TranscriptLine()
            : base(DataObjectType.Unknown)
        {
        }

        protected override void FillSerializableFields(IDataFields fields)
        {
            base.FillSerializableFields(fields);

            // The same values the transcript file keeps for a line (see TranscriptLineDto); Index
            // is the line's place in its transcript and is set when the lines are loaded.
            fields.ForType<TranscriptLine>()
                .Add(nameof(Page), r => r.Page, (r, v) => r.Page = v)
                .Add(nameof(Line), r => r.Line, (r, v) => r.Line = v)
                .Add(nameof(VideoId), r => r.VideoId, (r, v) => r.VideoId = v)
                .Add(nameof(Prefix), r => r.Prefix, (r, v) => r.Prefix = v)
                .Add(nameof(Text), r => r.Text, (r, v) => r.Text = v)
                .Add(nameof(IsEdited), r => r.IsEdited, (r, v) => r.IsEdited = v)
                .Add(nameof(IsSynced), r => r.IsSynced, (r, v) => r.IsSynced = v)
                .Add(nameof(IsRedacted), r => r.IsRedacted, (r, v) => r.IsRedacted = v)
                .Add(nameof(VideoStart), r => r.VideoStart, (r, v) => r.VideoStart = v)
                .Add(nameof(VideoStop), r => r.VideoStop, (r, v) => r.VideoStop = v)
                .Add(nameof(SyncScore), r => r.SyncScore, (r, v) => r.SyncScore = v);
        }

        public int Page
        {
            get => _page;
            set
            {
                if (Notifier.SetProperty(ref _page, value))
                    OnPropertyChanged(nameof(PageLine));
            }
        }

        public int Line
        {
            get => _line;
            set
            {
                if (Notifier.SetProperty(ref _line, value))
                    OnPropertyChanged(nameof(PageLine));
            }
        }

        /// <summary>
        /// Page and line together; setting it sets both.
        /// </summary>
        public PageLine PageLine
        {
            get => new(Page, Line);
            set
            {
                Page = value.Page;
                Line = value.Line;
            }
        }

        public int PgLn => PageLine.PgLn;

        /// <summary>
        /// The line's place in its transcript, from 0.
        /// </summary>
        public int Index
        {
            get => _index;
            set => Notifier.SetProperty(ref _index, value);
        }

        /// <summary>
        /// The barcode id of the video segment the line is synchronised to.
        /// </summary>
        public int VideoId
        {
            get => _videoId;
            set => Notifier.SetProperty(ref _videoId, value);
        }

        /// <summary>
        /// "Q" or "A" on question and answer lines, else empty.
        /// </summary>
        public string Prefix
        {
            get => _prefix;
            set
            {
                if (Notifier.SetProperty(ref _prefix, value ?? string.Empty))
                    OnPropertyChanged(nameof(PrefixedText));
            }
        }

        public string Text
        {
            get => _text;
            set
            {
                if (Notifier.SetProperty(ref _text, value ?? string.Empty))
                    OnPropertyChanged(nameof(PrefixedText));
            }
        }

        public bool IsPrefixed => !string.IsNullOrEmpty(Prefix);

        /// <summary>
        /// The text as a transcript prints it, such as "Q. Where were you?"; without a prefix, the
        /// text alone.
        /// </summary>
        public string PrefixedText => IsPrefixed ? Prefix + ". " + Text : Text;

        public bool IsEdited
        {
            get => _isEdited;
            set => Notifier.SetProperty(ref _isEdited, value);
        }

        public bool IsSynced
        {
            get => _isSynced;
            set => Notifier.SetProperty(ref _isSynced, value);
        }

        /// <summary>
        /// True when the line was read with its synchronised times (see IsSynced).
        /// </summary>
        public bool IsLoaded => IsSynced;

        public bool IsRedacted
        {
            get => _isRedacted;
            set => Notifier.SetProperty(ref _isRedacted, value);
        }

        /// <summary>
        /// Start of the line in its video segment, in seconds.
        /// </summary>
        public double VideoStart
        {
            get => _videoStart;
            set
            {
                if (Notifier.SetProperty(ref _videoStart, value))
                    OnPropertyChanged(nameof(VideoStartTime));
            }
        }

        /// <summary>
        /// End of the line in its video segment, in seconds.
        /// </summary>
        public double VideoStop
        {
            get => _videoStop;
            set
            {
                if (Notifier.SetProperty(ref _videoStop, value))
                    OnPropertyChanged(nameof(VideoStopTime));
            }
        }

        public TimeSpan VideoStartTime
        {
            get => TimeSpan.FromSeconds(VideoStart);
            set => VideoStart = value.TotalSeconds;
        }

        public TimeSpan VideoStopTime
        {
            get => TimeSpan.FromSeconds(VideoStop);
            set => VideoStop = value.TotalSeconds;
        }

        /// <summary>
        /// From VideoStartTime to VideoStopTime; Empty while the stop comes before the start, as on
        /// a line not yet given its stop time.
        /// </summary>
        public TimeRange VideoRange => VideoStop >= VideoStart ? new TimeRange(VideoStartTime, VideoStopTime) : TimeRange.Empty;

        public TimeSpan Duration => VideoRange.Duration;

        /// <summary>
        /// Sync score from 0 to 100; null when the line was never scored.
        /// </summary>
        public float? SyncScore
        {
            get => _syncScore;
            set => Notifier.SetProperty(ref _syncScore, value);
        }

        public override void CopyTo(TranscriptLine destination, bool deepCopy = false)
        {
            base.CopyTo(destination, deepCopy);
            // Index is no stored field, but a copy keeps its place.
            destination.Index = Index;
        }

        public override string ToString() => PageLine + " " + PrefixedText;
    }
}
