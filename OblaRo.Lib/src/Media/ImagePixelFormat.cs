/*
 * Pixel formats; Other is (1 << 28) - 1 = 268435455.
 */
namespace OblaRo.Media;

public enum ImagePixelFormat
{
    Unknown = 0,
    Rgba8888,
    Other = (1 << 28) - 1
}
