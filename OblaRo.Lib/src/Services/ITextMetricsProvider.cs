/*
 * Measures a string in a given text format, with ITextFormat aliased to the graphics text type.
 */
using OblaRo.Drawing;
using ITextFormat = OblaRo.Graphics.Text.ITextFormat;

namespace OblaRo.Services
{
    public interface ITextMetricsProvider
    {
        TextMetrics GetTextMetrics(string text, ITextFormat format);
    }
}
