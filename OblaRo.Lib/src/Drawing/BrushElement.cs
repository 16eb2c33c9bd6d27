using OblaRo.Spatial;

namespace OblaRo.Drawing;

/// <summary>
/// Represents a drawing element that belongs to a <see cref="VisualBrush"/>.
/// </summary>
public abstract class BrushElement : ConstructibleBase<BrushElement>, ICanTransform<BrushElement>
{
    /// <inheritdoc />
    public virtual BrushElement Transform(ITransform matrix)
    {
        // Ignores the matrix and returns a deep clone.
        return Clone(true);
    }
}
