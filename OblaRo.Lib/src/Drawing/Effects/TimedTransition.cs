namespace OblaRo.Drawing.Effects;

/// <summary>
/// Defines the base class for a timed transition between two visuals.
/// </summary>
public abstract class TimedTransition<TSelf> : TimedTransition where TSelf : TimedTransition<TSelf>, new()
{
    /// <inheritdoc />
    public override Effect CloneEmpty() => new TSelf();
}

/// <summary>
/// Defines the base class for a timed transition between two visuals.
/// </summary>
public abstract class TimedTransition : Transition
{
    TimeSpan _duration;

    /// <inheritdoc />
    public override void CopyTo(Transition destination, bool copyPlatformInstanceReference, bool deepCopy)
    {
        base.CopyTo(destination, copyPlatformInstanceReference, deepCopy);
        // A destination of another transition type still gets the owner id from the base but keeps
        // its own duration.
        if (destination is TimedTransition timedTransition)
        {
            timedTransition.Duration = Duration;
        }
    }

    /// <inheritdoc />
    public override bool IsEquivalent(object other, Tolerance tolerance)
    {
        // Convert the other object to an timed transition
        if (other is not TimedTransition otherTimedTransition)
        {
            return false;
        }

        // Compare the properties
        return base.IsEquivalent(other, tolerance) && otherTimedTransition.Duration == Duration;
    }

    /// <summary>
    /// Gets or sets the duration of the transition.
    /// </summary>
    public TimeSpan Duration
    {
        get => _duration;
        set => Notifier.SetProperty(ref _duration, value, nameof(Duration));
    }
}
