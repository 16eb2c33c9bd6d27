/*
 * Image encodings; Png is the only one, so it is also the default.
 */
namespace OblaRo.Media;

public enum ImageEncoding
{
    Png
}
