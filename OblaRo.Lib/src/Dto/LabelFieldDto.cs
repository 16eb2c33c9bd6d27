/*
 * Serialises one label field, meaning its text value, enabled flag, position and text style, under
 * the XML name Field. CopyTo updates the destination field in place and copies the style into the
 * field's existing style object.
 */
using System.Xml.Serialization;

using OblaRo.Drawing;
using OblaRo.Extensions;
using OblaRo.Models;

namespace OblaRo.Dto;

[XmlType("Field")]
public class LabelFieldDto : CreateableDto<LabelField>
{
    public LabelFieldDto() { }

    public LabelFieldDto(LabelField s)
    {
        Position = Create(s.Position);
        IsEnabled = Create(s.IsEnabled);
        Value = s.Value;
        // A style DTO is always created from the source, so a saved field always carries a
        // TextStyle element.
        TextStyle = new StyleDto(s.TextStyle);
    }

    public override void CopyTo(LabelField destination, bool deepCopy = false)
    {
        // A null Value leaves the destination's text unchanged. An empty string is still copied.
        if (Value is { } value)
        {
            destination.Value = value;
        }
        if (IsEnabled.TryGetValue(out var isEnabled))
        {
            destination.IsEnabled = isEnabled;
        }
        if (Position.TryGetValue(out var position))
        {
            destination.Position = position;
        }
        // The rebuilt style is copied into destination.TextStyle, so the field keeps the same
        // style instance.
        if (TextStyle.TryCreate(out Style textStyle))
        {
            textStyle.CopyTo(destination.TextStyle);
        }
    }

    public ValueDto<LabelPosition> Position { get; set; }
    public string? Value { get; set; }
    public ValueDto<bool> IsEnabled { get; set; }
    public StyleDto? TextStyle { get; set; }
}
