/*
 * Exception for encoder failures, using a built-in message when none is supplied.
 */
namespace OblaRo.Windows.Media
{
  public class FFmpegEncoderException : FFmpegException
  {
    public FFmpegEncoderException()
      : this("The specified encoder could not be loaded.")
    { }

    public FFmpegEncoderException(string message)
      : base(message)
    { }
  }
}
