/*
 * Playback parameters: a position, a cue range, whether position stays within it, and the player's
 * dispatcher.
 */
using System;
using OblaRo.Threading;

namespace OblaRo.Media;

public interface IAudiovisualParameters : IMediaParameters
{
    TimeSpan Position { get; }
    TimeRange CueRange { get; }
    bool IsPositionRestrictedToCueRange { get; }
    IDispatcher PlayerDispatcher { get; }
}
