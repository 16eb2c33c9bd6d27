/*
 * Converts a stroke's brush, joint style and thickness to and from serialized form. CopyTo sets
 * the brush and thickness only when they carry a value.
 */
using System.Xml.Serialization;
using OblaRo.Drawing;
using OblaRo.Extensions;
using StrokeJointStyle = OblaRo.Graphics.StrokeJointStyle;

namespace OblaRo.Dto
{
    [XmlType("Stroke")]
    public class StrokeDto : CreateableDto<Stroke>
    {
        public StrokeDto()
        { }

        public StrokeDto(Stroke s) : base(s)
        {
            Brush = new BrushDto(s.Brush);
            Style = s.JointStyle;
            Thickness = Create(s.Thickness);
            Type = null;
        }

        public override void CopyTo(Stroke destination, bool deepCopy = false)
        {
            if (Brush.TryCreate(out Brush brush))
                destination.Brush = brush;

            // Joint style is a plain enum, not a ValueDto, so it is always written. Data without
            // it sets the enum's default value on the destination.
            destination.JointStyle = Style;

            if (Thickness.TryGetValue(out float thickness))
                destination.Thickness = thickness;
        }

        public BrushDto Brush { get; set; }
        public StrokeJointStyle Style { get; set; }
        public ValueDto<float> Thickness { get; set; }
    }
}
