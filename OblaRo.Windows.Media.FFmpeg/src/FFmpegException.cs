/*
 * Base FFmpeg exception carrying a message and, optionally, the inner exception that caused it.
 */
using System;

namespace OblaRo.Windows.Media
{
  public class FFmpegException : Exception
  {
    public FFmpegException(string message)
      : base(message) { }

    public FFmpegException(string message, Exception innerException)
      : base(message, innerException) { }
  }
}
