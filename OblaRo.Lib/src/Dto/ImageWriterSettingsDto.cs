/*
 * Converts image-writer settings, meaning its label fields, background and label colours, aspect
 * and scale, to and from XML. Each label field is converted through LabelFieldDto, and the other
 * settings are optional values applied only when present.
 */
using System.Xml.Serialization;

using OblaRo.Drawing;
using OblaRo.Extensions;
using OblaRo.Models;
using OblaRo.Settings;
using OblaRo.Spatial;

namespace OblaRo.Dto;

[XmlType(nameof(ImageWriterSettings))]
public class ImageWriterSettingsDto : DataTransferObject<ImageWriterSettings>
{
    public ImageWriterSettingsDto() { }

    public ImageWriterSettingsDto(ImageWriterSettings s)
    {
        // Every label becomes its own LabelFieldDto, so CopyTo can rebuild the whole list.
        Labels = s.Labels.SelectToArray(l => new LabelFieldDto(l));
        BackgroundColor = Create(s.BackgroundColor);
        LabelColor = Create(s.LabelColor);
        Aspect = Create(s.Aspect);
        Scale = Create(s.Scale);
    }

    public override void CopyTo(ImageWriterSettings destination, bool deepCopy = false)
    {
        // The destination's Labels property is reassigned with newly created objects rather than
        // merged item by item.
        if (Labels.TryCreateEach(out var labels))
        {
            destination.Labels = labels;
        }
        if (BackgroundColor.TryGetValue(out var backgroundColor))
        {
            destination.BackgroundColor = backgroundColor;
        }
        if (LabelColor.TryGetValue(out var labelColor))
        {
            destination.LabelColor = labelColor;
        }
        if (Aspect.TryGetValue(out var aspect))
        {
            destination.Aspect = aspect;
        }
        if (Scale.TryGetValue(out var scale))
        {
            destination.Scale = scale;
        }
    }

    public LabelFieldDto[]? Labels { get; set; }
    public ValueDto<Color> BackgroundColor { get; set; }
    public ValueDto<Color> LabelColor { get; set; }
    public ValueDto<float> Scale { get; set; }
    public ValueDto<Aspect> Aspect { get; set; }
}
