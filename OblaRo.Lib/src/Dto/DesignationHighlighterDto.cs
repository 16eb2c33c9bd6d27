/*
 * XML form of a highlighter, with each field held in a value wrapper built through the Dto
 * factory. CopyTo writes only the fields whose wrapper yields a value, so fields absent from a
 * file keep their current values on the destination.
 */
using System.Xml.Serialization;
using OblaRo.Drawing;
using OblaRo.Extensions;
using OblaRo.Models;

namespace OblaRo.Dto
{
    public class DesignationHighlighterDto : DataTransferObject<Highlighter>
    {
        public DesignationHighlighterDto()
        {
        }

        public DesignationHighlighterDto(Highlighter s)
        {
            this.Id = Dto.Create(s.Id);
            this.Color = Dto.Create(s.Color);
            this.Group = Dto.Create(s.Group);
            // A null description gives a null wrapper, because Dto.Create returns null for a null
            // string.
            this.Description = Dto.Create(s.Description);
        }

        public ValueDto<int> Id { get; set; }
        public StringDto Description { get; set; }
        public ValueDto<Color> Color { get; set; }
        public ValueDto<HighlighterGroup> Group { get; set; }

        /// <summary>
        /// Each field is applied on its own, so a partly filled DTO updates only part of the
        /// highlighter.
        /// </summary>
        public override void CopyTo(Highlighter destination, bool deepCopy = false)
        {
            if(this.Id.TryGetValue(out var id))
            {
                destination.Id = id;
            }

            if(this.Description.TryGetValue(out var description))
            {
                destination.Description = description;
            }

            if(this.Color.TryGetValue(out var color))
            {
                destination.Color = color;
            }

            if(this.Group.TryGetValue(out var group))
            {
                destination.Group = group;
            }
        }
    }
}
