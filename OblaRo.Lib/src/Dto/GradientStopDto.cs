/*
 * Carries a gradient stop's base colour, blend colour, read-only flag and offset as optional XML
 * values. The constructor wraps each field of a live stop, and CopyTo writes back only the fields
 * whose TryGetValue succeeds. Any field without a value leaves the destination's current value in
 * place.
 */
using System.Xml.Serialization;

using OblaRo.Drawing;

namespace OblaRo.Dto;

[XmlType(nameof(GradientStop))]
public class GradientStopDto : CreateableDto<GradientStop>
{
    public GradientStopDto() { }

    public GradientStopDto(GradientStop s)
    {
        BaseColor = Create(s.BaseColor);
        BlendColor = Create(s.BlendColor);
        IsColorReadOnly = Create(s.IsColorReadOnly);
        Offset = Create(s.Offset);
    }

    /// <summary>
    /// The read-only flag is applied before the two colours, so the destination already has its
    /// final flag when the colours are assigned.
    /// </summary>
    public override void CopyTo(GradientStop destination, bool deepCopy = false)
    {
        if (IsColorReadOnly.TryGetValue(out var isColorReadOnly))
        {
            destination.IsColorReadOnly = isColorReadOnly;
        }
        if (BaseColor.TryGetValue(out var baseColor))
        {
            destination.BaseColor = baseColor;
        }
        if (BlendColor.TryGetValue(out var blendColor))
        {
            destination.BlendColor = blendColor;
        }
        if (Offset.TryGetValue(out var offset))
        {
            destination.Offset = offset;
        }
    }

    public ValueDto<Color> BaseColor { get; set; }
    public ValueDto<Color> BlendColor { get; set; }
    public ValueDto<bool> IsColorReadOnly { get; set; }
    public ValueDto<float> Offset { get; set; }
}
