/*
 * A FormatException subtype that can only be built with a message.
 */
namespace OblaRo;

public class FileFormatException : FormatException
{
  public FileFormatException(string message) : base(message) { }
}
