using OblaRo.Extensions;

namespace OblaRo.Drawing.Effects;

/// <summary>
/// Defines a wipe transition between one visual and another.
/// </summary>
public class WipeTransition : TimedTransition<WipeTransition>
{
    float _angle;
    float _fadeAmount;

    /// <inheritdoc />
    public override void CopyTo(Transition destination, bool copyPlatformInstanceReference, bool deepCopy)
    {
        // Duration and owner id come from the base before the wipe-specific values are copied.
        base.CopyTo(destination, copyPlatformInstanceReference, deepCopy);
        if (destination is WipeTransition wipeTransition)
        {
            wipeTransition.Angle = Angle;
            wipeTransition.FadeAmount = FadeAmount;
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

        // Convert the other object to a wipe transition
        if (other is not WipeTransition wipeTransition)
        {
            return false;
        }

        // Compare the properties
        if (!wipeTransition.Angle.IsEquivalent(Angle, tolerance))
        {
            return false;
        }

        // Fade amount is compared within the same tolerance as the angle.
        if (!wipeTransition.FadeAmount.IsEquivalent(FadeAmount, tolerance))
        {
            return false;
        }

        // The wipe effects are equivalent
        return true;
    }

    /// <summary>
    /// Gets or sets the angle (in degrees) that the wipe starts at (default is 0).
    /// </summary>
    public float Angle
    {
        get => _angle;
        set => Notifier.SetProperty(ref _angle, value, nameof(Angle));
    }

    /// <summary>
    /// Gets or sets the amount (between 0.0f and 1.0f) that the wipe starts to fade (default is 0).
    /// </summary>
    public float FadeAmount
    {
        get => _fadeAmount;
        set => Notifier.SetProperty(ref _fadeAmount, value, nameof(FadeAmount));
    }
}
