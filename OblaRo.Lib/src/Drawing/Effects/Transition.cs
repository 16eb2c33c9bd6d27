namespace OblaRo.Drawing.Effects;

/// <summary>
/// Defines the base class for a transition between two visuals.
/// </summary>
public abstract class Transition : Effect
{
    /// <inheritdoc />
    public override bool IsEquivalent(object other, Tolerance tolerance) => GetType() == other?.GetType();

    /// <inheritdoc />
    public sealed override void CopyTo(Effect destination, bool copyPlatformInstanceReference, bool deepCopy)
    {
        // Transition destinations are routed to the typed overload so subclasses need only
        // override that one; other effects get just the base copy.
        if (destination is Transition transition)
        {
            CopyTo(transition, copyPlatformInstanceReference, deepCopy);
        }
        else
        {
            base.CopyTo(destination, copyPlatformInstanceReference, deepCopy);
        }
    }

    /// <inheritdoc cref="CopyTo(OblaRo.Drawing.Effects.Effect,bool,bool)"/>
    public virtual void CopyTo(Transition destination, bool copyPlatformInstanceReference, bool deepCopy)
    {
        base.CopyTo(destination, copyPlatformInstanceReference, deepCopy);
    }

    /// <summary>
    /// Gets the immediate transition.
    /// </summary>
    public static Transition None { get; } = new ImmediateTransition();
}
