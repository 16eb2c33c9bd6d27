using System.Xml.Serialization;
using OblaRo.Spatial;

namespace OblaRo.Dto;

/// <summary>
/// Contains the serializable state of a <see cref="Viewport"/>.
/// </summary>
[XmlType("Viewport")]
public class ViewportDto : CreateableDto<Viewport>
{
    /// <summary>
    /// Initializes a new instance of <see cref="ViewportDto"/>
    /// </summary>
    public ViewportDto()
    {
    }

    /// <summary>
    /// Initializes a new instance of <see cref="ViewportDto"/>
    /// </summary>
    public ViewportDto(Viewport s)
        : base(s)
    {
        FullSize = Dto.Create(s.FullSize);
        NormalizedBounds = Dto.Create(s.NormalizedBounds);

        // Type is cleared so no type name is written for a viewport.
        Type = null;
    }

    /// <inheritdoc />
    public override void CopyTo(Viewport destination, bool deepCopy = false)
    {
        // Only values present in the DTO are applied; missing ones leave the destination's current
        // size and bounds as they are.
        if (FullSize.TryGetValue(out var fs)) {
            destination.FullSize = fs;
        }

        if (NormalizedBounds.TryGetValue(out var nb)) {
            destination.NormalizedBounds = nb;
        }
    }

    /// <summary>
    /// Gets or sets the <see cref="Viewport.FullSize"/>.
    /// </summary>
    public ValueDto<Size>? FullSize { get; set; }

    /// <summary>
    /// Gets or sets the <see cref="Viewport.NormalizedBounds"/>.
    /// </summary>
    public ValueDto<Extent>? NormalizedBounds { get; set; }
}
