/*
 * Exception for an encoder that could not be loaded, with a parameterless constructor that
 * supplies a default message.
 */
namespace OblaRo.Media;

public class FFmpegEncoderException : FFmpegException
{
    public FFmpegEncoderException() : this("The specified encoder could not be loaded.")
    {
    }

    public FFmpegEncoderException(string message) : base(message)
    {
    }
}
