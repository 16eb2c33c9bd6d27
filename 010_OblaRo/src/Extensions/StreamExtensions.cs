using System.Text;

namespace OblaRo.Extensions;

public static class StreamExtensions
{
    /// <summary>
    /// A UTF-8 writer (without byte order mark) over the stream; the stream is closed with the
    /// writer unless <paramref name="leaveOpen"/> is set.
    /// </summary>
    public static StreamWriter CreateTextWriter(this Stream stream, bool leaveOpen)
    {
        return new StreamWriter(stream, new UTF8Encoding(false), 4096, leaveOpen);
    }
}
