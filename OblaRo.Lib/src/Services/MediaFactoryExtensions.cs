/*
 * Lets callers measure a TextShape directly by passing its Text and Format to the provider's
 * text-measuring overload.
 */
using OblaRo.Drawing;
using OblaRo.Spatial;

namespace OblaRo.Services;


public static class MediaFactoryExtensions
{
    public static TextMetrics GetTextMetrics(this IMediaProvider mf, TextShape shape)
    {
        return mf.GetTextMetrics(shape.Text, shape.Format);
    }
}
