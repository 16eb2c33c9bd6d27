/*
 * Immutable snapshot of a timeline's playback: its state, speed, an optional last known position
 * and an optional cue range. Factory members create each state, and IsEquivalent compares two
 * snapshots within a tolerance, so callers can tell whether applying one would change anything.
 */
using OblaRo.Extensions;

namespace OblaRo.Graphics.Animation;

public readonly struct PlaybackState : IPlaybackState
{
    private PlaybackState(
        TimelineState timelineState,
        float speed,
        TimeSpan? lastKnownPosition = null,
        TimeRange? cueRange = null)
    {
        this.TimelineState = timelineState;
        // Speed is kept as its offset from 1, so default(PlaybackState) reads as speed 1 rather
        // than 0.
        this._speedOffset = speed - 1;
        this.LastKnownPosition = lastKnownPosition;
        this.CueRange = cueRange;
    }

    /// <summary>
    /// The static states carry speed 0 and no position or cue range.
    /// </summary>
    public static IPlaybackState NotInitialized { get; } = new PlaybackState(TimelineState.NotInitialized, 0, default, default);
    public static IPlaybackState Initializing { get; } = new PlaybackState(TimelineState.Initializing, 0, default, default);
    public static IPlaybackState Error { get; } = new PlaybackState(TimelineState.Error, 0, default, default);
    public bool IsInitialized =>
        this.TimelineState.EqualsAny(TimelineState.ContinuouslySeeking, TimelineState.Paused, TimelineState.Playing);
    public bool IsPlaying => this.TimelineState == TimelineState.Playing;
    public bool IsPaused => this.TimelineState == TimelineState.Paused;
    public bool IsRunning => this.TimelineState.EqualsAny(TimelineState.Playing, TimelineState.ContinuouslySeeking);
    public TimelineState TimelineState { get; }
    private readonly float _speedOffset;
    public float Speed => 1 + this._speedOffset;
    public TimeSpan? LastKnownPosition { get; }
    public TimeRange? CueRange { get; }

    public bool IsEquivalent(IPlaybackState other) => this.IsEquivalent(other, Tolerance.Offset(0.01f));
    /// <summary>
    /// State and speed must match. Position and cue range are compared only when both sides have
    /// them, so a snapshot without a position matches any position; cue ranges must be exactly
    /// equal, with no tolerance.
    /// </summary>
    public bool IsEquivalent(IPlaybackState other, Tolerance tolerance)
    {
        if (this.TimelineState != other.TimelineState)
            return false;

        if (!this.Speed.IsEquivalent(other.Speed, tolerance))
            return false;

        if (this.LastKnownPosition.HasValue && other.LastKnownPosition.HasValue && !this.LastKnownPosition.Value.IsEquivalent(other.LastKnownPosition.Value, tolerance))
            return false;

        if (this.CueRange.HasValue && other.CueRange.HasValue && this.CueRange != other.CueRange)
            return false;

        return true;
    }

    public static IPlaybackState Paused(TimeSpan? lastKnownPosition = null, TimeRange? cueRange = null) => new PlaybackState(TimelineState.Paused, 0, lastKnownPosition, cueRange);
    /// <summary>
    /// Playing defaults to normal speed, while ContinuouslySeeking must be given its seek rate as
    /// the speed.
    /// </summary>
    public static IPlaybackState Playing(float speed = 1f, TimeSpan? lastKnownPosition = null, TimeRange? cueRange = null) => new PlaybackState(TimelineState.Playing, speed, lastKnownPosition, cueRange);
    public static IPlaybackState ContinuouslySeeking(float speed, TimeSpan? lastKnownPosition = null, TimeRange? cueRange = null) => new PlaybackState(TimelineState.ContinuouslySeeking, speed, lastKnownPosition, cueRange);

    public override string ToString() => this.TimelineState.ToString();
}
