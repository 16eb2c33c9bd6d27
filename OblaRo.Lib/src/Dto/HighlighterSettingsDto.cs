/*
 * Maps highlighter settings to flat XML attributes. Colour and group are stored as text. When
 * copying back, Id and Description are always written, while colour and group are written only if
 * their text parses.
 */
using System.Xml.Serialization;

using OblaRo.Drawing;
using OblaRo.Models;
using OblaRo.Settings;

namespace OblaRo.Dto;

public class HighlighterSettingsDto : CreateableDto<HighlighterSettings>
{
    public HighlighterSettingsDto() { }

    public HighlighterSettingsDto(HighlighterSettings source)
    {
        Id = source.Id;
        Description = source.Description;
        // Colour and group become their ToString text so each fits in a single XML attribute.
        Color = source.Color.ToString();
        Group = source.Group.ToString();
    }

    public override void CopyTo(HighlighterSettings destination, bool deepCopy = false)
    {
        // These two are copied without any check, so a DTO with no Description sets the
        // destination's Description to null.
        destination.Id = Id;
        destination.Description = Description;

        // If parsing fails, for example on null or unknown text, the destination keeps its
        // existing colour, and likewise its group below.
        if (OblaRo.Drawing.Color.TryParse(Color, out var color))
        {
            destination.Color = color;
        }

        if (Enum.TryParse(Group, out HighlighterGroup group))
        {
            destination.Group = group;
        }
    }

    [XmlAttribute]
    public int Id { get; set; }
    [XmlAttribute]
    public string? Description { get; set; }
    [XmlAttribute]
    public string? Color { get; set; }
    [XmlAttribute]
    public string? Group { get; set; }
}
