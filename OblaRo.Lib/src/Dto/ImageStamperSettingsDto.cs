/*
 * Converts image-stamper settings to and from an XML form. Scalar options are wrapped as optional
 * values, colours as an array of values, and exhibit sticker templates as OptionDto entries that
 * each wrap an AnnotationSettingsDto. CopyTo applies each part only when the stored data yields a
 * value, so missing parts keep the destination's settings.
 */
using System.Xml.Serialization;

using OblaRo.Drawing;
using OblaRo.Extensions;
using OblaRo.Settings;

namespace OblaRo.Dto;

[XmlType(nameof(ImageStamperSettings))]
public class ImageStamperSettingsDto : DataTransferObject<ImageStamperSettings>
{
    public ImageStamperSettingsDto() { }

    public ImageStamperSettingsDto(ImageStamperSettings s)
    {
        RemovePdfAnnotations = Create(s.RemovePdfAnnotations);
        CreateBackupBeforeStamping = Create(s.CreateBackupBeforeStamping);
        RasterizeDpi = Create(s.RasterizeDpi);
        // Each colour gets its own value wrapper so that it serialises as a separate Color
        // element.
        Colors = s.Colors.SelectToArray(c => Create(c));
        // Each template is converted through AnnotationSettingsDto inside an OptionDto, and CopyTo
        // reverses this into ExhibitStickerSettings.
        ExhibitStickerTemplates = OptionDto.CreateEach(s.ExhibitStickerTemplates, t => new AnnotationSettingsDto(t));
    }

    public override void CopyTo(ImageStamperSettings destination, bool deepCopy = false)
    {
        if (RasterizeDpi.TryGetValue(out var rasterizeDpi))
        {
            destination.RasterizeDpi = rasterizeDpi;
        }
        if (RemovePdfAnnotations.TryGetValue(out var removePdfAnnotations))
        {
            destination.RemovePdfAnnotations = removePdfAnnotations;
        }
        if (CreateBackupBeforeStamping.TryGetValue(out var createBackupBeforeStamping))
        {
            destination.CreateBackupBeforeStamping = createBackupBeforeStamping;
        }
        // An empty colour list counts as absent, so the destination's colours are only replaced by
        // at least one entry and can never be cleared this way.
        if (Colors.TryGetValues(out var colors) && colors.Count > 0)
        {
            destination.Colors.SetItems(colors);
        }
        // The destination's template options are replaced in one SetOptions call, and only when
        // TryCreateEach reports success.
        if (OptionDto.TryCreateEach<AnnotationSettingsDto, ExhibitStickerSettings>(ExhibitStickerTemplates, out var exhibitStickerTemplates))
        {
            destination.ExhibitStickerTemplates.SetOptions(exhibitStickerTemplates);
        }
    }

    public ValueDto<int> RasterizeDpi { get; set; }
    public ValueDto<bool> RemovePdfAnnotations { get; set; }
    public ValueDto<bool> CreateBackupBeforeStamping { get; set; }
    [XmlArrayItem("Color")]
    public ValueDto<Color>[]? Colors { get; set; }
    [XmlArrayItem("ExhibitStickerTemplate")]
    public OptionDto<AnnotationSettingsDto>[]? ExhibitStickerTemplates { get; set; }
}
