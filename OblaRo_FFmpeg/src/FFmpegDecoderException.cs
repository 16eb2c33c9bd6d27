/*
 * Exception for decoder failures, using a fixed default message when the caller gives none.
 */
namespace OblaRo.Media;

public class FFmpegDecoderException : FFmpegException
{
    public FFmpegDecoderException() : this("The specified encoder could not be loaded.")
    {
    }

    public FFmpegDecoderException(string message) : base(message)
    {
    }
}
