using System;
using OblaRo.Data;

namespace OblaRo.Graphics.Animation
{
    /// <summary>
    /// Snapshot of a timeline's playback, used to compare states and restore a previous one.
    /// </summary>
    public interface IPlaybackState
    {
        public TimeRange? CueRange { get; }

        public TimeSpan? LastKnownPosition { get; }

        public TimelineState TimelineState { get; }

        public bool IsInitialized { get; }

        public bool IsPlaying { get; }

        public bool IsPaused { get; }

        public bool IsRunning { get; }

        /// <summary>
        /// Compares states within the given tolerance, so positions that differ slightly can still
        /// count as equal.
        /// </summary>
        public bool IsEquivalent(IPlaybackState other, Tolerance tolerance);

        public bool IsEquivalent(IPlaybackState other);

        /// <summary>
        /// Specifies how fast to play the timeline, expressed as a multiple of the default speed. +1.5 would be play @ 1.5 times normal speed.
        /// </summary>
        float Speed { get; }
    }
}
