/*
 * Rounds a Humanizer ByteSize to the nearest whole byte count.
 */
using Humanizer.Bytes;

namespace OblaRo.Extensions;

public static class ByteSizeExtensions
{
    public static long ToLongBytes(this ByteSize s) => (long)(s.Bytes + 0.5);
}
