/*
 * Image formats; Other is (1 << 28) - 1 = 268435455.
 */
namespace OblaRo.Media;

public enum ImageFileFormat
{
    Unknown = 0,
    Bitmap,
    Jpeg,
    Png,
    Tiff,
    Other = (1 << 28) - 1
}
