using OblaRo.Extensions;

namespace OblaRo.Drawing.Effects;

/// <summary>
/// Defines the base class for a visual effect that can be applied to a media or annotation.
/// </summary>
public abstract class Effect<TSelf> : Effect where TSelf : Effect<TSelf>, new()
{
    /// <inheritdoc />
    public override Effect CloneEmpty() => new TSelf();
}

/// <summary>
/// Defines the base class for a visual effect that can be applied to a media or annotation.
/// </summary>
public abstract class Effect : PlatformBase<Effect>, ICanTransform<Effect>
{
    /// <summary>
    /// Gets or sets the owner.
    /// </summary>
    public int? OwnerId { get; set; }

    /// <inheritdoc />
    public virtual Effect Transform(ITransform matrix) => Clone(true);

    /// <inheritdoc />
    public override void CopyTo(Effect destination, bool copyPlatformInstanceReference, bool deepCopy)
    {
        // OwnerId is copied as a plain value, so the copy still reports the same owner until it is
        // added to another annotation's effect list.
        base.CopyTo(destination, copyPlatformInstanceReference, deepCopy);
        destination.OwnerId = OwnerId;
    }

    /// <inheritdoc />
    public override string ToString() => this.ToDiagnostic(OwnerId);
}
