/*
 * Shows the transcript synchronization status of one Deposition: its best historical alignment
 * score, the change of the current score against that best, the total duration of its child
 * segments, and flags that put scores and unsynchronized line counts into bands. The history is
 * read from, or cleared in, the first deposition of the transcript XML file, but only while the
 * case can be held. Refresh turns the stored history and the item's current SyncInfo into the
 * derived values and raises change notifications. It runs after loading or deleting history, on
 * binding, and whenever the item's attributes raise SyncInfoChanged.
 */
using System.ComponentModel;

using OblaRo.Collections;
using OblaRo.Dto;
using OblaRo.Logging;
using OblaRo.Models;
using OblaRo.Settings;
using OblaRo.Utils;
using OblaRo.Extensions;

namespace OblaRo.ViewModels.Designations
{
    public class TranscriptSyncStatusItemViewModel : ItemViewModel<Deposition>
    {
        private TimeSpan _duration;
        /// <summary>
        /// Null until LoadHistory or DeleteHistory assigns it; Refresh copes with null and then
        /// leaves BestScore null.
        /// </summary>
        private IReadOnlyList<TranscriptSyncInfo> _syncHistory;
        private float? _bestScore;
        private bool _hasRegressedALittle;
        private bool _hasRegressedALot;
        private bool _hasProgressed;
        private float? _scoreChange;
        private string _scoreChangeCaption = string.Empty;

        public TranscriptSyncStatusItemViewModel(Deposition item, ForcedAlignerSettings settings, IViewModelContext viewModelContext) : base(item, item.Id, viewModelContext)
        {
            Settings = settings;
        }

        public ForcedAlignerSettings Settings { get; }

        /// <summary>
        /// Returns an empty list, leaving the stored history as it was, when the case cannot be
        /// held, the transcript file is missing or an exception is logged. Otherwise it stores the
        /// converted history and refreshes before returning it.
        /// </summary>
        public IReadOnlyList<TranscriptSyncInfo> LoadHistory()
        {
            if (!ViewModelContext.Case.TryHold(out var ctx))
            {
                return Array.Empty<TranscriptSyncInfo>();
            }

            try
            {
                // Disposing the context releases the hold on every exit path, the early return
                // included.
                using (ctx)
                {
                    var filePath = Item.Transcript.GetAbsoluteFilePath();
                    if (!ViewModelContext.FileManager.IsFile(filePath))
                    {
                        return Array.Empty<TranscriptSyncInfo>();
                    }

                    var depositions = XmlUtil.Load<TranscriptDto>(filePath).Depositions;

                    // Only the first deposition in the file is read; if conversion of its entries
                    // fails, the history becomes empty.
                    if (depositions == null || !depositions[0].SyncHistory!.TryCreateEach<TranscriptSyncInfo>(out var syncHistory, false))
                    {
                        syncHistory = ReadOnlyArray<TranscriptSyncInfo>.Empty;
                    }

                    // Assigned before Refresh because Refresh reads SyncHistory to compute
                    // BestScore.
                    SyncHistory = syncHistory;
                    Refresh();

                    return syncHistory;
                }
            }
            catch (Exception exc)
            {
                Log.Handle(exc, LogAspect.Transcript_Synching);
                return Array.Empty<TranscriptSyncInfo>();
            }
        }

        /// <summary>
        /// Saves the file only when the first deposition had a history. The in-memory history is
        /// cleared in any case once the case is held, unless an exception is thrown first.
        /// </summary>
        public void DeleteHistory()
        {
            if (!ViewModelContext.Case.TryHold(out var ctx))
            {
                return;
            }

            try
            {
                using (ctx)
                {
                    var filePath = Item.Transcript.GetAbsoluteFilePath();

                    var doc = XmlUtil.Load<TranscriptDto>(filePath);
                    var deposition = doc?.Depositions?[0];

                    if (deposition?.SyncHistory != null)
                    {
                        deposition.SyncHistory = Array.Empty<TranscriptSyncInfoDto>();
                        XmlUtil.Save(doc!, filePath, ViewModelContext.FileManager);
                    }

                    SyncHistory = Array.Empty<TranscriptSyncInfo>();
                    Refresh();
                }
            }
            catch (Exception exc)
            {
                Log.Handle(exc, LogAspect.Transcript_Synching);
            }
        }

        /// <summary>
        /// Subscribing keeps the displayed values current when the item's sync info changes later.
        /// </summary>
        protected override void BindItem(Deposition item)
        {
            base.BindItem(item);

            item.GetAttributes().SyncInfoChanged += TranscriptSyncStatusItemViewModel_SyncInfoChanged;

            Refresh();
        }

        /// <summary>
        /// Unsubscribing stops the old item from refreshing this view model after rebinding.
        /// </summary>
        protected override void UnbindItem(Deposition item)
        {
            base.UnbindItem(item);

            item.GetAttributes().SyncInfoChanged -= TranscriptSyncStatusItemViewModel_SyncInfoChanged;
        }

        protected void Refresh()
        {
            // Best score
            var syncHistory = SyncHistory;
            // BestScore stays null, so HasHistory is false, unless there is both a history and
            // current sync info.
            if (syncHistory is { Count: > 0 } && Item.Attributes?.SyncInfo != null)
            {
                var best = syncHistory.Select(h => h.Score).DefaultIfEmpty().Max();
                BestScore = best;
            }
            else
            {
                BestScore = null;
            }

            // Duration
            var segments = Item.Children.ReadOnly;
            // With no segments, Duration keeps its previous value rather than being reset.
            if (segments.Count > 0)
            {
                Duration = segments.Select(c => c.Duration).Sum();
            }

            // Score change
            var score = Item.Attributes?.SyncInfo?.Score;
            // Example: current 0.95 and best 0.97 give -0.02. With no current score or no best
            // score, the change is 0.
            var change = score.HasValue && BestScore is { } bs ? score.Value - bs : 0f;

            ScoreChange = change;
            // Changes below one percent in size get two decimals, so 0.005 is shown as 0.50%, and
            // larger ones get one decimal, so 0.02 is shown as +2.0%. Zero gets no plus sign.
            var text = change.ToString(Math.Abs(change) < 0.01f ? "P2" : "P1");
            if (change > 0)
            {
                text = "+" + text;
            }
            ScoreChangeCaption = text;

            // Bands: a change from -0.0299 to -0.001 is a little regression, so -0.02 qualifies,
            // and below -0.0299 is a lot, as with -0.05. From 0.001 up is progress. Between -0.001
            // and 0.001, all three flags are false.
            const float m1 = -0.001f;
            const float m2 = -0.0299f;

            HasRegressedALittle = change is >= m2 and <= m1;
            HasRegressedALot = change < m2;
            HasProgressed = change >= 0.001f;

            // These properties are computed on read and have no setters, so their notifications
            // must be raised here.
            OnPropertyChanged(nameof(IsBeginUnsynchedALittle));
            OnPropertyChanged(nameof(IsBeginUnsynchedALot));

            OnPropertyChanged(nameof(IsEndUnsynchedALittle));
            OnPropertyChanged(nameof(IsEndUnsynchedALot));

            OnPropertyChanged(nameof(IsBeginUnsynchUnknown));
            OnPropertyChanged(nameof(IsEndUnsynchUnknown));

            OnPropertyChanged(nameof(HasSyncInfo));
            OnPropertyChanged(nameof(HasHistory));

            OnPropertyChanged(nameof(IsScoreLow));
            OnPropertyChanged(nameof(IsScoreMedium));
            OnPropertyChanged(nameof(IsScoreHigh));

            OnPropertyChanged(nameof(Item));
        }

        private void TranscriptSyncStatusItemViewModel_SyncInfoChanged(object? sender, EventArgs _)
        {
            Refresh();
        }

        public TimeSpan Duration
        {
            get => _duration;
            private set => Notifier.SetProperty(ref _duration, value);
        }

        public bool HasSyncInfo => Item?.Attributes?.SyncInfo != null;

        public bool HasHistory => BestScore != null;

        /// <summary>
        /// True when there is no sync info at all, as well as when the count itself is missing.
        /// </summary>
        public bool IsBeginUnsynchUnknown => Item.Attributes?.SyncInfo?.UnsynchedBeginLineCount == null;
        public bool IsEndUnsynchUnknown => Item.Attributes?.SyncInfo?.UnsynchedEndLineCount == null;

        public bool HasRegressedALittle
        {
            get => _hasRegressedALittle;
            private set => Notifier.SetProperty(ref _hasRegressedALittle, value);
        }

        public bool HasRegressedALot
        {
            get => _hasRegressedALot;
            private set => Notifier.SetProperty(ref _hasRegressedALot, value);
        }

        public bool HasProgressed
        {
            get => _hasProgressed;
            private set => Notifier.SetProperty(ref _hasProgressed, value);
        }

        public string ScoreChangeCaption
        {
            get => _scoreChangeCaption;
            private set => Notifier.SetProperty(ref _scoreChangeCaption, value);
        }

        /// <summary>
        /// Example: a threshold of 10 gives min 9 and a lower bound of (int)(9 * 0.67) = 6, so
        /// counts from 6 to 9 match, as far as IsBetween includes its bounds. A missing count gives
        /// false.
        /// </summary>
        public bool IsBeginUnsynchedALittle
        {
            get
            {
                var min = Settings.UnsynchBeginLineCountPenaltyThreshold - 1;

                return Item.Attributes?.SyncInfo?.UnsynchedBeginLineCount?.IsBetween((int)(min * .67f), min) ?? false;
            }
        }

        /// <summary>
        /// Counts from the threshold upward fall in this band, so it starts just above the range of
        /// IsBeginUnsynchedALittle.
        /// </summary>
        public bool IsBeginUnsynchedALot => Item.Attributes?.SyncInfo?.UnsynchedBeginLineCount?.IsBetween(Settings.UnsynchBeginLineCountPenaltyThreshold, int.MaxValue) ?? false;

        public bool IsEndUnsynchedALittle
        {
            get
            {
                var min = Settings.UnsynchEndLineCountPenaltyThreshold - 1;

                return Item.Attributes?.SyncInfo?.UnsynchedEndLineCount?.IsBetween((int)(min * .67f), min) ?? false;
            }
        }

        public bool IsEndUnsynchedALot => Item.Attributes?.SyncInfo?.UnsynchedEndLineCount?.IsBetween(Settings.UnsynchEndLineCountPenaltyThreshold, int.MaxValue) ?? false;

        /// <summary>
        /// A missing begin or end count adds 0 to the sum.
        /// </summary>
        public int? UnsynchedBeginEndLineCount => (Item.Attributes?.SyncInfo?.UnsynchedBeginLineCount).GetValueOrDefault() + (Item.Attributes?.SyncInfo?.UnsynchedEndLineCount).GetValueOrDefault();

        /// <summary>
        /// Score bands: low below 0.96, medium from 0.96 up to but not including 0.98, high from
        /// 0.98. Without a score, none of the three is true, because the medium check falls back to
        /// 1.
        /// </summary>
        public bool IsScoreLow => Item.Attributes?.SyncInfo?.Score is < .96f;
        public bool IsScoreMedium => (Item.Attributes?.SyncInfo?.Score ?? 1f) is >= .96f and < .98f;
        public bool IsScoreHigh => Item.Attributes?.SyncInfo?.Score is >= .98f;

        public float? ScoreChange
        {
            get => _scoreChange;
            private set
            {
                // Returns early when SetProperty reports no change; otherwise it raises the
                // notification explicitly.
                if (!Notifier.SetProperty(ref _scoreChange, value, out _, true)) return;

                OnPropertyChanged(nameof(ScoreChange));
            }
        }

        public float? BestScore
        {
            get => _bestScore;
            private set
            {
                if (!Notifier.SetProperty(ref _bestScore, value, out _, true)) return;

                OnPropertyChanged(nameof(BestScore));
            }
        }

        public IReadOnlyList<TranscriptSyncInfo> SyncHistory
        {
            get => _syncHistory;
            private set
            {
                if (!Notifier.SetProperty(ref _syncHistory, value, out _, true)) return;

                OnPropertyChanged(nameof(SyncHistory));
            }
        }
    }
}
