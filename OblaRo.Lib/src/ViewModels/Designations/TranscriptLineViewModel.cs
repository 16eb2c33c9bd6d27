/*
 * Presents one transcript line in designation views. It ties a TranscriptLine to its deposition
 * segment and sync state, formats page and line labels, and records find matches. BindItem derives
 * Segment and SyncInfo from the item's video id. TryFindText scans the line for a query, can
 * continue into the following line for multi-word queries, and appends the results to MatchInfo;
 * that raises MatchInfoChanged and refreshes IsFindMatch. Page and PageLine are computed from the
 * item, so code that changes the item's page or line must call SetPageLine or RaisePropertyChanged
 * before views update.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using OblaRo.Collections;
using OblaRo.Media;
using OblaRo.Models;
using OblaRo.Settings;
using OblaRo.Threading;
using OblaRo.Transcripts;

namespace OblaRo.ViewModels.Designations
{
    [ServiceRegistration(ServiceInstanceScope.InstancePerDependency, typeof(ITranscriptLineViewModel))]
    public class TranscriptLineViewModel : ItemViewModel<TranscriptLine>, ITranscriptLineViewModel
    {
        #region Events

        /// <summary>
        /// Raised from the MatchInfo setter only when the stored value changes, including when a
        /// search on the previous line appends a wrap-around match to this line.
        /// </summary>
        public event EventHandler MatchInfoChanged;

        #endregion

        #region Construction

        /// <summary>
        /// Starts with no matches and unsynced state until an item is bound; the deposition is kept
        /// so BindItem can look up the line's segment.
        /// </summary>
        public TranscriptLineViewModel(Deposition deposition, IViewModelContext viewModelContext) :
            base(viewModelContext)
        {
            this.Deposition = deposition;

            this.MatchInfo = TranscriptSearchMatchInfo.None;
            this._syncInfo = TranscriptLineSyncInfo.Unsynced();
        }

        /// <summary>
        /// Notifies only Page and PageLine; they have no backing fields, so this is how views learn
        /// that the bound item's page or line changed elsewhere.
        /// </summary>
        public void RaisePropertyChanged()
        {
            this.OnPropertyChanged(nameof(this.Page));
            this.OnPropertyChanged(nameof(this.PageLine));
        }

        #endregion

        #region Methods

        /// <summary>
        /// Writes through to the bound item, then notifies both computed labels, since no setter
        /// exists to do it.
        /// </summary>
        public void SetPageLine(PageLine pageLine)
        {
            this.Item.PageLine = pageLine;

            this.OnPropertyChanged(nameof(this.Page));
            this.OnPropertyChanged(nameof(this.PageLine));
        }

        public override string ToString()
        {
            return
                $"{{{this.GetType().Name} [{this.Item?.PageLine} {this.Item?.PrefixedText}] {this.GetHashCode():X8}}}";
        }

        /// <summary>
        /// For a case-insensitive search only the line text is lowercased; the query is compared as
        /// given, so it must already be lowercase to match. Results are appended to the existing
        /// MatchInfo, and nothing here clears matches from earlier calls.
        /// </summary>
        public bool TryFindText(string text, bool isCaseSensitive, bool isWholeWord,
            ITranscriptLineViewModel? wrapToNextLine = null)
        {
            // An empty query matches nothing and leaves MatchInfo untouched.
            if (string.IsNullOrEmpty(text))
            {
                return false;
            }

            var lineText = (isCaseSensitive ? this.Item.Text : this.Item.Text?.ToLower()) ?? string.Empty;
            List<TranscriptSearchMatch>? matches = null;
            var start = 0;
            int index;

            // Finds non-overlapping occurrences, because every hit, kept or rejected, moves start
            // past its end. Example: in "cat cats" with "cat" and whole-word on, index 0 is kept,
            // index 4 is rejected because 's' follows, and the next search from 7 returns -1,
            // which ends the loop.
            do
            {
                index = lineText.IndexOf(text, start);

                if (index >= 0)
                {
                    var range = new RangeI(index, index + text.Length - 1);
                    var match = new TranscriptSearchMatch(range, this);

                    if (isWholeWord)
                    {
                        if (index >= 1)
                        {
                            var prev = lineText[index - 1];

                            // Only letters and symbols count as word characters here, so a
                            // preceding digit or punctuation mark does not reject the hit.
                            if (char.IsLetter(prev) || char.IsSymbol(prev))
                            {
                                start = index + text.Length;
                                // In a do-while, continue jumps to the loop condition, so the next
                                // IndexOf uses the advanced start.
                                continue;
                            }
                        }

                        // RangeI includes both ends and its Length counts them: "abc" at index 4
                        // gives range 4..6, Length 3, so endOfMatchIndex 7 is the character just
                        // after the match.
                        var endOfMatchIndex = index + range.Length;

                        // The index check always holds after a successful IndexOf. The end check
                        // skips the test when the match reaches the end of the line.
                        if (index < lineText.Length && endOfMatchIndex != lineText.Length)
                        {
                            var next = lineText[index + range.Length];

                            if (char.IsLetter(next) || char.IsSymbol(next))
                            {
                                start = index + text.Length;
                                continue;
                            }
                        }
                    }

                    matches ??= new List<TranscriptSearchMatch>();
                    matches.Add(match);
                    start = index + text.Length;
                }
            } while (start < lineText.Length && index >= 0);

            // check for a match that spans over 2 lines
            var trimmed = text.Trim();

            if (trimmed.Contains(' ') && wrapToNextLine != null && !wrapToNextLine.Item.IsPrefixed)
            {
                var wrapToNextLineText =
                    (isCaseSensitive ? wrapToNextLine.Item.Text : wrapToNextLine.Item.Text?.ToLower()) ?? string.Empty;

                // A match that crosses the line break must start no earlier than searchIndex, the
                // first position where the query no longer fits inside this line, and no later
                // than this line's last character. Example: a 14-character line and a 9-character
                // query allow starts 6 through 13.
                var searchIndex = lineText.Length - text.Length + 1;
                var maxStartIndex = lineText.Length - 1;
                // The two lines are joined with one space, so a query such as "the store" can span
                // "... the" and "store ...".
                var stitchedText = lineText + " " + wrapToNextLineText;

                // Candidates are found by the query's first word, and each is then checked against
                // the whole untrimmed query.
                index = stitchedText.IndexOf(trimmed.Split(' ').First());

                while (index >= 0)
                {
                    if (index >= searchIndex && index <= maxStartIndex &&
                        index + text.Length <= stitchedText.Length &&
                        stitchedText.Substring(index, text.Length) == text)
                    {
                        // match is spread over both lines
                        var lineSpan1 = new TranscriptSearchMatchSpan(new RangeI(index, lineText.Length - 1), this);
                        // Example: for the line "he went to the" (14 chars) and "the store" (9
                        // chars), the match starts at 11, so span 1 is 11..13 with Length 3.
                        // wrapText is 9 - 1 - 3 = 5, where the 1 is the joining space, so span 2
                        // is 0..4, the "store" on the next line.
                        var wrapText = text.Length - 1 - lineSpan1.Range.Length;
                        var lineSpan2 = new TranscriptSearchMatchSpan(new RangeI(0, wrapText - 1), wrapToNextLine);

                        var wrapAroundMatch =
                            new TranscriptSearchMatch(ReadOnlyArray.Create(new[] {lineSpan1, lineSpan2}));
                        matches ??= new List<TranscriptSearchMatch>();
                        matches.Add(wrapAroundMatch);

                        // The same match is appended to the next line, which raises that line's
                        // MatchInfoChanged. Because of the break, only the first wrap-around match
                        // is recorded.
                        var wrapMatches = wrapToNextLine.MatchInfo.Matches
                            .Concat(new[] {wrapAroundMatch})
                            .ToReadOnly();
                        wrapToNextLine.MatchInfo = new TranscriptSearchMatchInfo(wrapMatches);
                        break;
                    }

                    // Searches again one position later; at the last character the loop stops
                    // instead of searching past the end.
                    index = index < (stitchedText.Length - 1) ? stitchedText.IndexOf(trimmed.Split(' ').First(), index + 1) : -1;
                }
            }

            // Neither pass found anything, so MatchInfo and its event stay unchanged.
            if (matches == null)
            {
                return false;
            }

            this.MatchInfo = new TranscriptSearchMatchInfo(this.MatchInfo.Matches.Concat(matches).ToReadOnly());

            return true;
        }

        /// <summary>
        /// With cloneItem false, both view models share one TranscriptLine instance, so edits
        /// through either show in the other. Segment and SyncInfo come after Item in the
        /// initializer, so the source's values are the ones left in place.
        /// </summary>
        public ITranscriptLineViewModel Clone(bool cloneItem, bool deepCopy)
        {
            return new TranscriptLineViewModel(this.Deposition, this.ViewModelContext)
            {
                IsFirstInSegment = this.IsFirstInSegment,
                IsActiveDesignation = this.IsActiveDesignation,
                MatchInfo = this.MatchInfo,
                Highlighter = this.Highlighter,
                Item = cloneItem ? this.Item?.Clone(deepCopy) : this.Item,
                Link = this.Link,
                Designation = this.Designation,
                LineIndex = this.LineIndex,
                Segment = this.Segment,
                SyncInfo = this.SyncInfo
            };
        }

        /// <summary>
        /// Links the line to the deposition segment whose barcode id equals the item's VideoId.
        /// With no such segment, Segment is null and the sync info carries barcode id 0; a synced
        /// item without a score gets score 0.
        /// </summary>
        protected override void BindItem(TranscriptLine item)
        {
            base.BindItem(item);

            var depositionSegment = this.Deposition.Children.ReadOnly.FirstOrDefault(s =>
                s.Limit?.SegmentBarcodeId == item.VideoId);
            var segmentBarcodeId = depositionSegment?.Limit?.SegmentBarcodeId ?? 0;
            this.Segment = depositionSegment;

            if (item.IsSynced)
            {
                this.SyncInfo = TranscriptLineSyncInfo.Synced(item.VideoRange, segmentBarcodeId,
                    item.SyncScore ?? 0);
            }
            else
            {
                this.SyncInfo = TranscriptLineSyncInfo.Unsynced(item.VideoRange, segmentBarcodeId);
            }

            // Raised even when the Segment setter saw no change, so views re-read Segment after
            // every bind.
            this.OnPropertyChanged(nameof(this.Segment));
        }

        #endregion

        #region Private Members

        private TranscriptLineSyncInfo _syncInfo;
        private TranscriptSearchMatchInfo _matchInfo;
        private Highlighter? _highlighter;
        private Link? _link;
        private Designation? _designation;
        private DepositionSegment? _segment;
        private bool _isFirstInSelection;
        private bool _isFirstInSegment;
        private bool _isActiveDesignation;
        private bool _forcePageNumber;
        private bool _isTextModified;

        #endregion

        #region Properties

        /// <summary>
        /// Read from the application-wide settings on each access, so a changed pause threshold
        /// applies the next time HasPause is read.
        /// </summary>
        public DesignationSettings Settings => OblaRoContext.AppSettings.Designations;

        public Deposition Deposition { get; }

        public DepositionSegment? Segment
        {
            get => this._segment;
            set => this.Notifier.SetProperty(ref this._segment, value);
        }

        public string Page => this.ForcePageNumber || this.Item?.Line == 1 ? $"{this.Item?.Page}" : string.Empty;
        public string PageLine => $"{this.Item?.Page}:{this.Item?.Line:00}";
        public int LineIndex { get; set; }

        /// <summary>
        /// A lifted comparison with a null Duration is false, so a line without a duration never
        /// shows a pause.
        /// </summary>
        public bool HasPause =>
            (this.Item?.IsSynced ?? false) && this.Item?.Duration >= this.Settings.PauseIndicatorThreshold;

        public bool HasLinkedMedia => this.LinkedMedia != null;

        /// <summary>
        /// True when the link is marked unlink or when a link has no attachment; with no link at
        /// all it is false.
        /// </summary>
        public bool IsUnlink => (this.Link?.Attributes?.Unlink ?? false) ||
                                (this.Link != null && this.Link.Attachment == null);

        public bool IsFirstInSelection
        {
            get => this._isFirstInSelection;
            set => this.Notifier.SetProperty(ref this._isFirstInSelection, value);
        }

        public bool IsFirstInSegment
        {
            get => this._isFirstInSegment;
            set => this.Notifier.SetProperty(ref this._isFirstInSegment, value);
        }

        public bool IsActiveDesignation
        {
            get => this._isActiveDesignation;
            set => this.Notifier.SetProperty(ref this._isActiveDesignation, value);
        }

        public bool ForcePageNumber
        {
            get => this._forcePageNumber;
            set => this.Notifier.SetProperty(ref this._forcePageNumber, value);
        }

        /// <summary>
        /// Shifts the line's video range by its segment's begin time; a line with no segment yields
        /// TimeRange.Empty.
        /// </summary>
        public TimeRange TranscriptTimeRange
        {
            get
            {
                var segment = this.Segment;

                if (segment == null)
                {
                    return TimeRange.Empty;
                }

                var timeRange = this.Item.VideoRange;
                return timeRange.Offset(segment.TimeRange.Begin);
            }
        }

        public Highlighter? Highlighter
        {
            get => this._highlighter;
            set => this.Notifier.SetProperty(ref this._highlighter, value);
        }

        public Link? Link
        {
            get => this._link;
            set => this.Notifier.SetProperty(ref this._link, value);
        }

        public Designation? Designation
        {
            get => this._designation;
            set => this.Notifier.SetProperty(ref this._designation, value);
        }

        public IMediaRecord? LinkedMedia => this.Link?.Attachment;

        public bool HasHighlighter => this.Highlighter != null;

        public bool IsTextModified
        {
            get => this._isTextModified;
            set => this.Notifier.SetProperty(ref this._isTextModified, value);
        }

        public bool IsSynced => this.SyncInfo.IsSynced;

        public bool IsSyncModified => this.SyncInfo.IsModified;

        /// <summary>
        /// IsSynced and IsSyncModified are derived from SyncInfo, so they are announced only when
        /// the stored value changes.
        /// </summary>
        public TranscriptLineSyncInfo SyncInfo
        {
            get => this._syncInfo;
            set
            {
                if (this.Notifier.SetProperty(ref this._syncInfo, value))
                {
                    this.OnPropertyChanged(nameof(this.IsSynced));
                    this.OnPropertyChanged(nameof(this.IsSyncModified));
                }
            }
        }

        /// <summary>
        /// Returns early when the value is unchanged, so assigning an equal value raises neither
        /// MatchInfoChanged nor an IsFindMatch notification.
        /// </summary>
        public TranscriptSearchMatchInfo MatchInfo
        {
            get => this._matchInfo;
            set
            {
                if (!this.Notifier.SetProperty(ref this._matchInfo, value))
                    return;

                this.MatchInfoChanged?.Invoke(this, new EventArgs());
                this.OnPropertyChanged(nameof(this.IsFindMatch));
            }
        }

        public bool IsFindMatch => this.MatchInfo.HasMatch;

        #endregion
    }
}
