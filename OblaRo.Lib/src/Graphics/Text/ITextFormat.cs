/*
 * A transformable text style that combines a font family, size, weight and variant with italic,
 * underline and strike-through flags and a text alignment.
 */
using OblaRo.Data;
using OblaRo.Media;

namespace OblaRo.Graphics.Text
{
    public interface ITextFormat : ITransformable
    {
        string FontFamily { get; }

        float FontSize { get; }

        TextWeight Weight { get; }

        bool IsItalic { get; }

        bool IsStrikeThrough { get; }

        bool IsUnderlined { get; }

        TextAlign Alignment { get; }

        FontVariant FontVariant { get; }
    }
}
