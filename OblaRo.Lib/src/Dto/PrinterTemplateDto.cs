/*
 * Converts a PrintTemplate's layout (border, gap, margin, orientation, column and row counts), its
 * name and its label fields to and from XML-serializable members. The constructor snapshots each
 * value, and CopyTo writes back only the members the DTO holds, leaving the rest of the
 * destination template unchanged.
 */
using System.Xml.Serialization;
using OblaRo.Drawing;
using OblaRo.Extensions;
using OblaRo.Models;
using OblaRo.Spatial;
using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.Models;

namespace OblaRo.Dto;

public class PrinterTemplateDto : CreateableDto<PrintTemplate>
{
    #region [ Constructors ]

    public PrinterTemplateDto() { }

    public PrinterTemplateDto(PrintTemplate s)
    {
        // A source without a border leaves Border null rather than holding an empty StrokeDto.
        Border        = s.Border is not null ? new StrokeDto(s.Border) : null;
        Gap           = Dto.Create(s.Gap);
        Orientation   = Dto.Create(s.Orientation);
        ColumnCount   = Dto.Create(s.ColumnCount);
        RowCount      = Dto.Create(s.RowCount);
        Margin        = Dto.Create(s.Margin);
        Name          = s.Name;
        // Each label field becomes its own LabelFieldDto, serialized as a Field item.
        Fields        = s.Fields.SelectToArray(f => new LabelFieldDto(f));
        CanEditFields = Dto.Create(s.CanEditFields);
        ScaleToFit    = Dto.Create(s.ScaleToFit);
        Type          = null;
    }

    #endregion
    #region [ Overrides ]

    /// <summary>
    /// deepCopy is not read, and each member is applied independently of the others.
    /// </summary>
    public override void CopyTo(PrintTemplate destination, bool deepCopy = false)
    {
        if(Border.TryCreate(out var border))
            destination.Border = border;

        if(Gap.TryGetValue(out var gap))
            destination.Gap = gap;

        if(Orientation.TryGetValue(out var orientation))
            destination.Orientation = orientation;

        if(ColumnCount.TryGetValue(out var columnCount))
            destination.ColumnCount = columnCount;

        if(RowCount.TryGetValue(out var rowCount))
            destination.RowCount = rowCount;

        if(Margin.TryGetValue(out var margin))
            destination.Margin = margin;

        // Only null is skipped, so an empty Name still overwrites the destination's name.
        if(Name is not null)
            destination.Name = Name;

        // The destination's fields are replaced through SetItems only when TryCreateEach succeeds;
        // otherwise its current fields stay.
        if(Fields.TryCreateEach(out IReadOnlyArray<LabelField>? fields))
            destination.Fields.SetItems(fields);

        if(CanEditFields.TryGetValue(out var canEditFields))
            destination.CanEditFields = canEditFields;

        if(ScaleToFit.TryGetValue(out var scaleToFit))
            destination.ScaleToFit = scaleToFit;
    }

    #endregion

    public StrokeDto       Border        { get; set; }
    public ValueDto<Size>  Gap           { get; set; }
    [XmlArrayItem("Field")]
    public LabelFieldDto[] Fields        { get; set; }
    public ValueDto<Thickness>       Margin        { get; set; }
    public string                    Name          { get; set; }
    public ValueDto<PageOrientation> Orientation   { get; set; }
    public ValueDto<int>             ColumnCount   { get; set; }
    public ValueDto<int>             RowCount      { get; set; }
    public ValueDto<bool>            CanEditFields { get; set; }
    public ValueDto<bool>            ScaleToFit    { get; set; }
}
