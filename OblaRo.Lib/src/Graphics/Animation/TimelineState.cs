/*
 * States a timeline passes through; NotInitialized is the default value.
 */
using OblaRo.Extensions;

namespace OblaRo.Graphics.Animation;

public enum TimelineState
{
    NotInitialized,
    Initializing,
    Paused,
    Playing,
    ContinuouslySeeking,
    Error
}
