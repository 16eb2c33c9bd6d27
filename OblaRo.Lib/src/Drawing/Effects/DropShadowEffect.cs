using OblaRo.Extensions;
using OblaRo.Spatial;

namespace OblaRo.Drawing.Effects;

/// <summary>
/// Defines the model for defining a drop shadow to be applied to a media or annotation.
/// </summary>
public class DropShadowEffect : Effect<DropShadowEffect>
{
    /// <summary>
    /// Gets or sets the depth of the drop shadow (in inches).
    /// </summary>
    /// <value>The depth (in inches) of the drop-shadow filter.</value>
    public float Depth
    {
        get;
        set;
    } = 10;

    /// <summary>
    /// Gets or sets the direction of the drop shadows offset (in degrees).
    /// </summary>
    /// <value>The direction (in degrees) of the drop-shadow offset.</value>
    public float Direction
    {
        get;
        set;
    } = 270;

    /// <summary>
    /// Gets or sets the blur radius of the drop shadow (in inches).
    /// </summary>
    /// <value>The blur radius (in inches) of the drop-shadow filter.</value>
    public float BlurRadius
    {
        get;
        set;
    } = 30;

    /// <summary>
    /// Gets or sets the color of the drop shadow.
    /// </summary>
    /// <value>The color of the drop-shadow.</value>
    public Color Color
    {
        get;
        set;
    } = new Color("#FF000000");

    /// <inheritdoc />
    public override void CopyTo(Effect destination, bool copyPlatformInstanceReference, bool deepCopy)
    {
        // The base copies the owner id before the shadow-specific values are copied; a destination
        // of another effect type receives only the base values.
        base.CopyTo(destination, copyPlatformInstanceReference, deepCopy);

        // If the destination is a drop shadow effect, copy the effect
        if (destination is DropShadowEffect dropShadowEffect)
        {
            dropShadowEffect.Depth = Depth;
            dropShadowEffect.BlurRadius = BlurRadius;
            dropShadowEffect.Color = Color;
            dropShadowEffect.Direction = Direction;
        }
    }

    /// <inheritdoc />
    public override bool IsEquivalent(object other, Tolerance tolerance)
    {
        // If the other object isn't a drop shadow, they aren't equivalent
        if (other is not DropShadowEffect otherDropShadow)
        {
            return false;
        }

        // Determine if the colors are equivalent
        if (Color != otherDropShadow.Color || !BlurRadius.IsEquivalent(otherDropShadow.BlurRadius, tolerance) || !Direction.IsEquivalent(otherDropShadow.Direction, tolerance) || !Depth.IsEquivalent(otherDropShadow.Depth, tolerance))
        {
            return false;
        }

        // The drop shadows are equivalent
        return true;
    }

    /// <inheritdoc />
    public override Effect Transform(ITransform matrix)
    {
        // The base returns a clone of this effect, so the cast holds for this type and the source
        // is never mutated.
        var result = (DropShadowEffect)base.Transform(matrix);
        // Depth and blur radius are lengths, so they are run through the matrix to keep the shadow
        // in proportion when the visual is scaled; direction and colour are left as the base clone
        // has them.
        result.Depth = matrix.Transform(Depth);
        result.BlurRadius = matrix.Transform(BlurRadius);
        return result;
    }

    /// <summary>
    /// Computes the thickness required for the drop shadow.
    /// </summary>
    public Spatial.Thickness Thickness
    {
        get
        {
            // Get the key parameters
            var depth = Depth;
            var blurRadius = BlurRadius;

            // If the depth is zero, the thickness is simply the blur thickness
            if (depth.IsEquivalentToZero())
            {
                // With no offset the blur spreads equally in every direction, so a uniform
                // thickness is enough and the trigonometry is skipped.
                return new Spatial.Thickness(blurRadius);
            }

            // Get the angle as radians
            float angle = new Angle(Direction, AngleUnits.Degrees).Radians;

            // Determine the translation distances
            double translateX = Math.Cos(angle) * depth;
            // The sine is negated because screen Y grows downward, so the default direction of 270
            // degrees gives cos near 0 and translateY = +depth, pushing the shadow straight down.
            double translateY = -Math.Sin(angle) * depth;

            // Compute the thickness needed to draw the drop shadow
            var leftThickness = (float)Math.Abs(Math.Min(translateX - blurRadius, 0));
            // Each side is the distance the blurred shadow reaches past the visual on that side,
            // clamped at zero. Example: depth 10, direction 270, blur 30 gives left 30, top 20,
            // right 30, bottom 40.
            var topThickness = (float)Math.Abs(Math.Min(translateY - blurRadius, 0));
            var rightThickness = (float)Math.Abs(Math.Max(translateX + blurRadius, 0));
            var bottomThickness = (float)Math.Abs(Math.Max(translateY + blurRadius, 0));

            return new Spatial.Thickness(leftThickness, topThickness, rightThickness, bottomThickness);
        }
    }
}
