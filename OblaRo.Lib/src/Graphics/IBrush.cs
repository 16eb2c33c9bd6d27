using Color = OblaRo.Drawing.Color;

namespace OblaRo.Graphics
{
    /// <summary>
    /// Paints the inside of a shape or a stroke.
    /// </summary>
    public interface IBrush : ITransformable
    {
        /// <summary>
        /// Whether the brush has a predominant colour that may be set.
        /// </summary>
        bool CanSetPredominantColor { get; }

        /// <summary>
        /// The colour the brush mostly paints with, if it has one.
        /// </summary>
        Color? PredominantColor { get; }
    }

    /// <summary>
    /// A brush that paints a colour.
    /// </summary>
    public interface IColorBrush : IBrush
    {
        /// <summary>
        /// Creates a copy of this brush that paints <paramref name="color"/>.
        /// </summary>
        IColorBrush WithPredominantColor(Color color);
    }

    /// <summary>
    /// A brush that paints a single solid colour.
    /// </summary>
    public interface ISolidColorBrush : IColorBrush
    {
    }

    /// <summary>
    /// A brush that paints media (an image or a video frame) seen through a viewport.
    /// </summary>
    public interface IMediaBrush : IBrush
    {
        Media.MediaDescriptor Media { get; }

        IViewport Viewport { get; }

        /// <summary>
        /// The media's rotation in degrees, from 0 up to 360.
        /// </summary>
        float Rotation { get; }
    }

    /// <summary>
    /// A part of a brush, such as a stripe of a pattern.
    /// </summary>
    public interface IBrushElement : ITransformable
    {
    }

    /// <summary>
    /// A part of a brush that has a colour.
    /// </summary>
    public interface IColorBrushElement : IBrushElement
    {
    }
}
