/*
 * Maps pattern elements to XML and back. Colors, geometry and the read-only flag are captured only
 * from stripe elements. A zero angle and a zero offset are left out. CopyTo applies the colors and
 * the read-only flag to any element, and applies the geometry only to stripes; each value is
 * applied only when present.
 */
using OblaRo.Drawing;
using OblaRo.Extensions;
using OblaRo.Spatial;
using System.Xml.Serialization;

namespace OblaRo.Dto
{
	[XmlType("Part")]
	public class PatternElementDto : CreateableDto<PatternElement>
	{
		public PatternElementDto() : base("Element")
		{
		}

		public PatternElementDto(PatternElement p) : base(p, "Element")
		{
			if (p is StripeElement se)
			{
				BaseColor = Dto.Create(se.BaseColor);
				BlendColor = Dto.Create(se.BlendColor);
				Thickness = Dto.Create(se.Thickness);
				Gap = Dto.Create(se.Gap);
				// An omitted angle or offset is not written as zero on read. The destination keeps
				// whatever value it already holds.
				if (!se.Angle.IsEquivalent(0f)) Angle = Dto.Create(se.Angle);
				if (!se.Offset.IsEquivalentToZeroVector()) Offset = Dto.Create(se.Offset);
				IsColorReadOnly = Dto.Create(se.IsColorReadOnly);
			}
		}

		public override void CopyTo(PatternElement destination, bool deepCopy = false)
		{
			if (IsColorReadOnly != null) destination.IsColorReadOnly = IsColorReadOnly.Value;
			if (BlendColor.TryGetValue(out var blendColor)) destination.BlendColor = blendColor;
			if (BaseColor.TryGetValue(out var baseColor)) destination.BaseColor = baseColor;

			if (destination is StripeElement e)
			{
				if (Angle != null) e.Angle = Angle.Value;
				if (Thickness != null) e.Thickness = Thickness.Value;
				if (Gap != null) e.Gap = Gap.Value;
				if (Offset.TryGetValue(out var offset)) e.Offset = offset;
			}
		}

		public ValueDto<float> Angle { get; set; }
		public ValueDto<Color> BaseColor { get; set; }
		public ValueDto<Color> BlendColor { get; set; }
		public ValueDto<float> Gap { get; set; }
		public ValueDto<Vector> Offset { get; set; }
		public ValueDto<float> Thickness { get; set; }
		public ValueDto<bool> IsColorReadOnly { get; set; }
	}
}
