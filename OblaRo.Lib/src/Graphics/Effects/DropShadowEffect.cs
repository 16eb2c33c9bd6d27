using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.Spatial;
using Color = OblaRo.Drawing.Color;

namespace OblaRo.Graphics.Effects;

/// <summary>
/// Represents a common drop shadow and blur effect.
/// </summary>
public sealed class DropShadowEffect : Effect<DropShadowEffect>
{
    /// <inheritdoc/>
    protected override void FillSerializableFields(IDataFields fields)
    {
        base.FillSerializableFields(fields);

        fields
            .ForType<DropShadowEffect>()
            .Add(nameof(Depth), r => r.Depth, (r, v) => r.Depth = v)
            .Add(nameof(Direction), r => r.Direction, (r, v) => r.Direction = v)
            .Add(nameof(BlurRadius), r => r.BlurRadius, (r, v) => r.BlurRadius = v)
            .Add(nameof(Color), r => r.Color, (r, v) => r.Color = v);
    }

    /// <summary>
    /// Gets the inset needed to properly render this instance in its entirety, based on the <see cref="BlurRadius"/> and other properties.
    /// </summary>
    public Thickness Thickness
    {
        get
        {
            var depth = Depth;
            var radius = BlurRadius;

            // With no offset the shadow spreads equally on every side by the blur radius.
            if (depth.IsEquivalentToZero())
            {
                return new(radius);
            }

            var radians = new Angle(Direction, AngleUnits.Degrees).Radians;

            // The offset is split by direction with Y flipped, so 270 degrees with depth 10 gives
            // a shift of 0 across and +10 down.
            var cos = Math.Cos(radians) * depth;
            var sin = -Math.Sin(radians) * depth;

            // Each side holds how far the blurred shadow reaches past the source on that side.
            // With depth 10 at 270 and blur 30, that is left 30, top 20, right 30 and bottom 40.
            var l = (float)Math.Abs(Math.Min(cos - radius, 0));
            var t = (float)Math.Abs(Math.Min(sin - radius, 0));
            var r = (float)Math.Abs(Math.Max(cos + radius, 0));
            var b = (float)Math.Abs(Math.Max(sin + radius, 0));

            return new(l, t, r, b);
        }
    }

    /// <summary>
    /// Gets the distance of the shadow from the source where a value of zero specifies the equivalent source location.
    /// </summary>
    public float Depth { get; private set; } = 10;

    /// <summary>
    /// Gets the direction of the shadow, in degrees.
    /// </summary>
    public float Direction { get; private set; } = 270;

    /// <summary>
    /// Gets the radius of the blur to apply to the shadow.
    /// </summary>
    public float BlurRadius { get; private set; } = 30;

    /// <summary>
    /// Gets the <see cref="Color"/> of the shadow.
    /// </summary>
    public Color Color { get; private set; } = new("#FF000000");
}
