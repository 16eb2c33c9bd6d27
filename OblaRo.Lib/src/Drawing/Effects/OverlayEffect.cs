using OblaRo.Extensions;

namespace OblaRo.Drawing.Effects;

/// <summary>
/// Defines the model for defining an overlay effect to be applied to a media or annotation.
/// </summary>
public class OverlayEffect : Effect<OverlayEffect>
{
    /// <summary>
    /// Creates a new overlay effect.
    /// </summary>
    public OverlayEffect()
    {
    }

    /// <summary>
    /// Creates a new overlay effect, only blending the effect's color.
    /// </summary>
    /// <param name="color">The color to blend.</param>
    public OverlayEffect(Color color)
    {
        Color = color;
    }

    Color _color;

    /// <summary>
    /// Gets or sets the color of the overlay.
    /// </summary>
    /// <value>The color of the overlay.</value>
    public Color Color
    {
        get => _color;
        // Notifier raises a change notification only through SetProperty, so assign through the
        // property rather than the field to keep listeners informed.
        set => Notifier.SetProperty(ref _color, value, nameof(Color));
    }

    /// <inheritdoc />
    public override Effect Transform(ITransform matrix) => (OverlayEffect)base.Transform(matrix);

    /// <inheritdoc />
    public override void CopyTo(Effect destination, bool copyPlatformInstanceReference, bool deepCopy)
    {
        base.CopyTo(destination, copyPlatformInstanceReference, deepCopy);
        if (destination is OverlayEffect overlayEffect)
        {
            overlayEffect.Color = Color;
        }
    }

    /// <inheritdoc />
    public override bool IsEquivalent(object effect, Tolerance tolerance)
    {
        if (effect is not OverlayEffect otherOverlay)
        {
            return false;
        }

        // The tolerance is ignored because colour has no fractional part to compare loosely; only
        // an exact match counts.
        return Color == otherOverlay.Color;
    }
}
