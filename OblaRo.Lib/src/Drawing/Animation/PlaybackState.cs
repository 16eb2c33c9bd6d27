using System;
using OblaRo.Extensions;
using TimelineState = OblaRo.Graphics.Animation.TimelineState;
using IPlaybackState = OblaRo.Graphics.Animation.IPlaybackState;

namespace OblaRo.Drawing.Animation;

/// <summary>
/// Immutable snapshot of a timeline's playback: its state, its speed, and optionally its last known
/// position and cue range. Factory methods create each state, and paused and not-initialized states
/// carry speed 0. IsEquivalent compares two snapshots with a tolerance. Position and cue range are
/// checked only when both sides have them.
/// </summary>
public readonly struct PlaybackState : IPlaybackState
{
    public static IPlaybackState NotInitialized { get; } = new PlaybackState(TimelineState.NotInitialized, 0);
    public static IPlaybackState Initializing { get; } = new PlaybackState(TimelineState.Initializing, 0);
    public static IPlaybackState Error { get; } = new PlaybackState(TimelineState.Error, 0);
    /// <summary>
    /// Speed is stored minus one, so default(PlaybackState) reports a speed of 1 rather than 0.
    /// </summary>
    private readonly float _speedOffset;

    private PlaybackState(TimelineState timelineState, float speed, TimeSpan? lastKnownPosition = default,
        TimeRange? cueRange = default)
    {
        TimelineState = timelineState;
        _speedOffset = speed - 1;
        LastKnownPosition = lastKnownPosition;
        CueRange = cueRange;
    }

    public bool IsEquivalent(IPlaybackState other)
    {
        // Uses Tolerance.Offset(0.01f) for both the speed and the position comparison.
        return IsEquivalent(other, Tolerance.Offset(0.01f));
    }

    public bool IsEquivalent(IPlaybackState other, Tolerance tolerance)
    {
        if (TimelineState != other.TimelineState)
            return false;

        if (!Speed.IsEquivalent(other.Speed, tolerance))
            return false;

        // A missing position or cue range on either side counts as a match, not a difference.
        if (LastKnownPosition is not null && other.LastKnownPosition is not null &&
            !LastKnownPosition.Value.IsEquivalent(other.LastKnownPosition.Value, tolerance))
            return false;

        if (CueRange is not null && other.CueRange is not null && CueRange != other.CueRange)
            return false;

        return true;
    }

    public static IPlaybackState Paused(TimeSpan? lastKnownPosition = default, TimeRange? cueRange = default)
    {
        return new PlaybackState(TimelineState.Paused, 0, lastKnownPosition, cueRange);
    }

    public static IPlaybackState Playing(float speed = 1, TimeSpan? lastKnownPosition = default,
        TimeRange? cueRange = default)
    {
        return new PlaybackState(TimelineState.Playing, speed, lastKnownPosition, cueRange);
    }

    public static IPlaybackState ContinuouslySeeking(float speed, TimeSpan? lastKnownPosition = default, TimeRange? cueRange = default)
    {
        return new PlaybackState(TimelineState.ContinuouslySeeking, speed, lastKnownPosition, cueRange);
    }

    /// <summary>
    /// Only the seeking, paused and playing states count as initialized, and error and initializing
    /// states do not.
    /// </summary>
    public bool IsInitialized => TimelineState.EqualsAny(TimelineState.ContinuouslySeeking, TimelineState.Paused, TimelineState.Playing);

    public bool IsPlaying => TimelineState == TimelineState.Playing;

    public bool IsPaused => TimelineState == TimelineState.Paused;

    /// <summary>
    /// Running covers both normal play and continuous seeking.
    /// </summary>
    public bool IsRunning => TimelineState.EqualsAny(TimelineState.Playing, TimelineState.ContinuouslySeeking);

    public TimelineState TimelineState { get; }

    public float Speed => 1 + _speedOffset;
    public TimeSpan? LastKnownPosition { get; }

    public TimeRange? CueRange { get; }

    public override string ToString()
    {
        return TimelineState.ToString();
    }
}
