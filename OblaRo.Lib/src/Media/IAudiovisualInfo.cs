/*
 * Probe result for an audiovisual file: format, duration, start time, size in bytes and its
 * streams. Single audio and video streams are exposed beside HasAudio and HasVideo flags.
 */
using System;
using OblaRo.Collections;

namespace OblaRo.Media;

public interface IAudiovisualInfo : IMediaInfo
{
    IVideoStreamInfo VideoStream { get; }
    IAudioStreamInfo AudioStream { get; }

    bool HasAudio { get; }
    bool HasVideo { get; }

    IReadOnlyArray<IAudiovisualStreamInfo> Streams { get; }
    AudiovisualFileFormat Format { get; }
    string FormatDescription { get; }
    TimeSpan Duration { get; }
    TimeSpan StartTime { get; }
    bool IsDurationValid { get; }
    long Bytes { get; }
}
