/*
 * Maps a highlighter model to and from string XML attributes. Audit fields are written only for a
 * positive creator or modifier id. CopyTo parses each string back and leaves the destination's
 * field untouched when a value is missing or fails to parse.
 */
using System;
using System.Xml.Serialization;
using OblaRo.Models;

namespace OblaRo.Dto {
    public class HighlighterDto : CreateableDto<Highlighter> {
        public HighlighterDto() { }

        public HighlighterDto(Highlighter source) {
            Id = source.Id;
            if(source.CreatedBy > 0) {
                CreatedBy = source.CreatedBy.ToString();
                // Dates use the current culture's default format, and DateTime.TryParse in CopyTo
                // reads them back with the current culture.
                CreatedOn = source.CreatedOn.ToString();
            }
            // ModifiedBy is nullable. A null compares false with 0, so an unmodified highlighter
            // writes neither ModifiedBy nor ModifiedOn, and CopyTo then keeps the destination's
            // values.
            if(source.ModifiedBy > 0 && source.ModifiedBy.HasValue) {
                ModifiedBy = source.ModifiedBy?.ToString();
                ModifiedOn = source.ModifiedOn?.ToString();
            }
            Description = source.Description;
            Color = source.Color.ToString();
            Group = source.Group.ToString();
        }

        public override void CopyTo(Highlighter destination, bool deepCopy = false) {
            destination.Id = Id;
            if(int.TryParse(CreatedBy, out int createdBy)) destination.CreatedBy = createdBy;
            if(DateTime.TryParse(CreatedOn, out DateTime createdOn)) destination.CreatedOn = createdOn;
            if(int.TryParse(ModifiedBy, out int modifiedBy)) destination.ModifiedBy = modifiedBy;
            if(DateTime.TryParse(ModifiedOn, out DateTime modifiedOn)) destination.ModifiedOn = modifiedOn;
            destination.Description = Description;
            // Color must parse from its own ToString output. Group is written as the enum's name,
            // and an unrecognised name leaves the destination's group as it was.
            if(Drawing.Color.TryParse(Color, out Drawing.Color color)) destination.Color = color;
            if(Enum.TryParse(Group, out HighlighterGroup group)) destination.Group = group;
        }

        [XmlAttribute]
        public int Id { get; set; }
        [XmlAttribute]
        public string CreatedBy { get; set; }
        [XmlAttribute]
        public string CreatedOn { get; set; }
        [XmlAttribute]
        public string ModifiedBy { get; set; }
        [XmlAttribute]
        public string ModifiedOn { get; set; }
        [XmlAttribute]
        public string Description { get; set; }
        [XmlAttribute]
        public string Color { get; set; }
        [XmlAttribute]
        public string Group { get; set; }
    }
}
