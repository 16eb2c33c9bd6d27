/*
 * Carries a stamp's Data string and fill brush. CopyTo always overwrites the destination's Data,
 * even with null, but sets Fill only when a brush can be built from the DTO.
 */
using System.Xml.Serialization;
using OblaRo.Drawing;
using OblaRo.Extensions;

namespace OblaRo.Dto
{
    [XmlType("Stamp")]
    public class StampDto : CreateableDto<Stamp>
    {
        public StampDto()
        { }

        public StampDto(Stamp s)
        {
            Data = s.Data;
            Fill = Create(s.Fill);
        }

        public override void CopyTo(Stamp destination, bool deepCopy = false)
        {
            destination.Data = Data;

            if (Fill.TryCreate(out Brush fill))
                destination.Fill = fill;
        }

        public string Data { get; set; }

        public BrushDto Fill { get; set; }
    }
}
