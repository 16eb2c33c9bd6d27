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

    /// <summary>
    /// A reader of the stream's text, UTF-8 unless a byte order mark names another encoding; the
    /// stream is closed with the reader unless <paramref name="leaveOpen"/> is set.
    /// </summary>
    public static StreamReader CreateTextReader(this Stream stream, bool leaveOpen)
    {
        return new StreamReader(stream, new UTF8Encoding(false), true, 4096, leaveOpen);
    }
}
