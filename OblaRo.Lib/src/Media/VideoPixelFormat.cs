/*
 * Video pixel formats, with Other at int.MaxValue.
 */
namespace OblaRo.Media;

public enum VideoPixelFormat
{
    Unknown = 0,
    Bgra,
    Rgb24,
    Yuv420p,
    Other = int.MaxValue
}
