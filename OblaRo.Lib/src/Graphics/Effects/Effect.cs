using OblaRo.Data;
using OblaRo.Spatial;

namespace OblaRo.Graphics.Effects;

/// <summary>
/// Defines a visual effect to apply to an object on a <see cref="Canvas"/>.
/// </summary>
/// <typeparam name="TSelf">The type of the derived class.</typeparam>
public abstract class Effect<TSelf> : Transformable<TSelf>, IEffect
    where TSelf : Effect<TSelf>, new()
{
    /// <inheritdoc/>
    protected override void FillSerializableFields(IDataFields fields)
    {
        base.FillSerializableFields(fields);

        // OwnerId links the effect to its shape by identifier, so it goes through serialization
        // alongside the other fields.
        fields
            .ForType<TSelf>()
            .Add(nameof(OwnerId), r => r.OwnerId, (r, v) => r.OwnerId = v);
    }

    /// <summary>
    /// Gets or sets the unique identifier of geometric shape to which this effect should apply.
    /// </summary>
    public int? OwnerId { get; set; }
}
