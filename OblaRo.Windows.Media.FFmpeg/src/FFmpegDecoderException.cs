/*
 * Exception for decoder failures, using a built-in message when none is supplied.
 */
namespace OblaRo.Windows.Media
{
  public class FFmpegDecoderException : FFmpegException
  {
    public FFmpegDecoderException()
      : this("The specified encoder could not be loaded.")
    { }

    public FFmpegDecoderException(string message)
      : base(message)
    { }
  }
}
