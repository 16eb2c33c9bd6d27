/*
 * Captures the settings of a drawing effect in optional value wrappers for XML serialization, and
 * writes them back onto an effect. The constructor reads only the properties of the effect
 * subtypes the source matches. CopyTo writes a property only when its wrapper yields a value and
 * the destination is a subtype that has that property. BlurRadius and Color are shared slots, so a
 * DTO taken from a drop shadow can set the blur radius of a blur effect.
 */
using OblaRo.Drawing;
using OblaRo.Drawing.Effects;
using System.Xml.Serialization;

namespace OblaRo.Dto
{
    [XmlType("Effect")]
    public class EffectDto : CreateableDto<Effect>
    {
        public EffectDto() : base("Effect")
        {

        }

        /// <summary>
        /// The type checks are separate ifs rather than else-ifs, so a source matching several
        /// subtypes fills every matching group. If a source matched both the drop shadow and
        /// overlay types, Color would hold the overlay value, because that branch runs last.
        /// </summary>
        public EffectDto(Effect effect) : base(effect, "Effect")
        {
            if (effect is DropShadowEffect dse)
            {
                BlurRadius = Dto.Create(dse.BlurRadius);
                Direction = Dto.Create(dse.Direction);
                Color = Dto.Create(dse.Color);
                Depth = Dto.Create(dse.Depth);
            }

            if (effect is BlurEffect be)
            {
                BlurChildren = Dto.Create(be.BlurChildren);
                BlurRadius = Dto.Create(be.BlurRadius);
                UseFeatheredEdges = Dto.Create(be.UseFeatheredEdges);
            }

            if (effect is OverlayEffect oe)
            {
                Color = Dto.Create(oe.Color);
            }

            // OwnerId is assigned only when the effect has one; otherwise the property is left
            // unset.
            if (effect.OwnerId.HasValue)
            {
                OwnerId = Dto.Create(effect.OwnerId.Value);
            }
        }

        public override void CopyTo(Effect destination, bool deepCopy = false)
        {
            if (OwnerId.TryGetValue(out var ownerId)) destination.OwnerId = ownerId;

            if (destination is DropShadowEffect dse)
            {
                if (Depth.TryGetValue(out var depth)) dse.Depth = depth;
                if (Direction.TryGetValue(out var direction)) dse.Direction = direction;
                if (BlurRadius.TryGetValue(out var blurRadius)) dse.BlurRadius = blurRadius;
                if (Color.TryGetValue(out var color)) dse.Color = color;
            }

            if (destination is BlurEffect be)
            {
                if (BlurRadius.TryGetValue(out var blurRadius)) be.BlurRadius = blurRadius;
                if (BlurChildren.TryGetValue(out var blurChildren)) be.BlurChildren = blurChildren;
                if (UseFeatheredEdges.TryGetValue(out var useFeatheredEdges)) be.UseFeatheredEdges = useFeatheredEdges;
            }

            if (destination is OverlayEffect oe && Color.TryGetValue(out var overlayColor))
            {
                oe.Color = overlayColor;
            }
        }

        public ValueDto<bool> UseFeatheredEdges { get; set; }

        public ValueDto<float> BlurRadius { get; set; }

        public ValueDto<bool> BlurChildren { get; set; }

        public ValueDto<Color> Color { get; set; }

        public ValueDto<float> Depth { get; set; }

        public ValueDto<float> Direction { get; set; }

        public ValueDto<int> OwnerId { get; set; }
    }
}
