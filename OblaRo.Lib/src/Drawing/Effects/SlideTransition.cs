using OblaRo.Extensions;

namespace OblaRo.Drawing.Effects;

/// <summary>
/// Defines a slide transition between one visual and another.
/// </summary>
public class SlideTransition : TimedTransition<SlideTransition>
{
    float _angle;

    /// <inheritdoc />
    public override void CopyTo(Transition destination, bool copyPlatformInstanceReference, bool deepCopy)
    {
        // The base copies duration and owner id before the angle, so a slide destination ends up
        // with every property of this transition.
        base.CopyTo(destination, copyPlatformInstanceReference, deepCopy);
        if (destination is SlideTransition slideTransition)
        {
            slideTransition.Angle = Angle;
        }
    }

    /// <inheritdoc />
    public override bool IsEquivalent(object other, Tolerance tolerance)
    {
        // See if the base is equivalent
        if (!base.IsEquivalent(other, tolerance))
        {
            return false;
        }

        // Convert the other object to an slide transition
        if (other is not SlideTransition otherSlideTransition)
        {
            return false;
        }

        // Compare the properties
        if (!otherSlideTransition.Angle.IsEquivalent(Angle, tolerance))
        {
            return false;
        }

        // The slide effects are equivalent
        return true;
    }

    /// <summary>
    /// Gets or sets the angle (in degrees) that the slide effect initially goes (default is 0).
    /// </summary>
    public float Angle
    {
        get => _angle;
        set => Notifier.SetProperty(ref _angle, value, nameof(Angle));
    }
}
