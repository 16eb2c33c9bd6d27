/*
 * Base exception for the FFmpeg types, with an optional inner exception kept as the cause.
 */
using System;

namespace OblaRo.Media;

public class FFmpegException : Exception
{
    public FFmpegException(string message) : base(message)
    {
    }

    public FFmpegException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
