using OblaRo.Data;

namespace OblaRo.Graphics
{
    /// <summary>
    /// Defines a pen/brush and thickness that is used for outlining drawn shapes.
    /// </summary>
    public interface IStroke : ITransformable
    {
        /// <summary>
        /// Gets the color of the line used to outline the shape.
        /// </summary>
        IBrush Brush { get; }

        /// <summary>
        /// Gets the thickness of the line used to outline the shape.
        /// </summary>
        float Thickness { get; }

        /// <summary>
        /// Gets the style used for joining points that form a line or outline.
        /// </summary>
        StrokeJointStyle JointStyle { get; }
    }

    /// <summary>
    /// Indicates the style used for line joints.
    /// </summary>
    public enum StrokeJointStyle
    {
        /// <summary>
        /// Rounded joints smooth the corners where segments meet; Angled keeps sharp corners.
        /// </summary>
        Rounded,
        Angled
    }
}
