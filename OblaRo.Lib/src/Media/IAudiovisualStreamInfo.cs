/*
 * Common stream data: index, duration and start time, plus cloning via ICanClone.
 */
using System;

namespace OblaRo.Media;

public interface IAudiovisualStreamInfo : ICanClone<IAudiovisualStreamInfo>
{
    int Index { get; }
    TimeSpan Duration { get; }
    TimeSpan StartTime { get; }
}
