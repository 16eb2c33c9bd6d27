/*
 * Wraps a source timeline and shifts its time by Offset. Reported positions and cue ranges add
 * Offset, while Play, Seek and cue-range assignments subtract it before reaching the source. With
 * Offset -5s, Seek(2s) goes to source 7s, and a source position of 7s reports 2s. Duration is an
 * override when one is set, else the source duration plus Offset, and TotalRange runs from zero to
 * that duration.
 */
using System;
using System.Threading.Tasks;
using OblaRo.Extensions;
using TimelineSeekOrigin = OblaRo.Graphics.Animation.TimelineSeekOrigin;

namespace OblaRo.Drawing.Animation
{
    public class OffsetTimeline : TimelineProxy
    {
        private TimeSpan _offset;
        private TimeSpan? _durationOverride;

        /// <summary>
        /// Clears offset and duration override directly, without notifications, and detaches from
        /// any real source.
        /// </summary>
        public void SetOffset()
        {
            _offset = default;
            _durationOverride = default;

            Source = Timeline.Empty;
        }

        public void SetOffset(TimeSpan offset, TimeSpan? duration = default)
        {
            // Offset and duration change under one suspension scope, so listeners see them
            // together.
            using (BeginNotifySuspensionScope(false))
            {
                Offset = offset;
                DurationOverride = duration;
            }
        }

        public void ResetDuration()
        {
            // Clears the override without raising Duration change notifications.
            _durationOverride = default;
        }

        /// <inheritdoc />
        public override Task<bool> Play(TimeSpan begin, TimeSpan end, TimeSpan? seekToOnPause = default,
            TimeSpan? seekToOnEnded = default, TimeRange? setCueRangeOnPause = default)
        {
            return Source.Play(begin - Offset, end - Offset, seekToOnPause, seekToOnEnded, setCueRangeOnPause);
        }

        /// <inheritdoc />
        public override Task<bool> Seek(TimeSpan offset, TimelineSeekOrigin origin = TimelineSeekOrigin.Begin)
        {
            return Source.Seek(offset - Offset, origin);
        }

        /// <inheritdoc />
        protected override void RaisePositionChanged(ValueChangeEventArgs<TimeSpan> e)
        {
            // Position events are dropped while notifications are suspended, for example during
            // SetOffset.
            if (Notifier.IsNotifySuspended) return;

            base.RaisePositionChanged(
                new ValueChangeEventArgs<TimeSpan>(e.Value + Offset, e.PreviousValue + Offset)
            );
        }

        protected TimeSpan? DurationOverride
        {
            get => _durationOverride ?? base.TotalRange.Duration + Offset;
            private set
            {
                // Duration and DurationOverride change events are raised only when the stored
                // override actually changed.
                if (!Notifier.SetProperty(ref _durationOverride, value, out _, true, nameof(DurationOverride)))
                    return;
                OnPropertyChanged(nameof(Duration));
                OnPropertyChanged(nameof(DurationOverride));
            }
        }

        public TimeSpan Offset
        {
            get => _offset;
            private set => Notifier.SetProperty(ref _offset, value);
        }

        public TimeSpan Duration => DurationOverride ?? base.TotalRange.Duration + Offset;

        /// <inheritdoc />
        public override TimeRange CueRange
        {
            get => base.CueRange.Offset(Offset);
            set => base.CueRange = value.Offset(Offset.Negate());
        }

        /// <inheritdoc />
        public override TimeRange TotalRange => new TimeRange(TimeSpan.Zero, Duration);

        /// <inheritdoc />
        public override TimeSpan Position => base.Position + Offset;

        /// <inheritdoc />
        public override bool IsEmpty => TotalRange.IsEmpty;
    }
}
