/*
 * Serializable XML snapshot of an Arrowhead's four sizing values: the constructor reads them from
 * a live Arrowhead and CopyTo writes them back.
 */
using OblaRo.Spatial;
using System.Xml.Serialization;

namespace OblaRo.Dto;

[XmlType("Arrowhead")]
public class ArrowheadDto : DtoCreateable<Arrowhead>
{
    /// <summary>
    /// XmlSerializer needs this parameterless constructor to create instances while reading.
    /// </summary>
    public ArrowheadDto()
    {
    }
    public ArrowheadDto(Arrowhead s)
    {
        IndentRatio = s.IndentRatio;
        WidthScale = s.WidthScale;
        LengthScale = s.LengthScale;
        MaxLengthPercent = s.MaxLengthPercent;
    }


    /// <summary>
    /// All four values are plain floats, so deepCopy makes no difference here.
    /// </summary>
    public override void CopyTo(Arrowhead destination, bool deepCopy = false)
    {
        destination.IndentRatio = IndentRatio;
        destination.WidthScale = WidthScale;
        destination.LengthScale = LengthScale;
        destination.MaxLengthPercent = MaxLengthPercent;
    }


    public float IndentRatio { get; set; }
    public float WidthScale { get; set; }
    public float LengthScale { get; set; }
    public float MaxLengthPercent { get; set; }
}
