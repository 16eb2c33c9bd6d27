/*
 * Maps canvas drawings to serializable DTOs and back. DrawingBaseDto copies id, z-order, shape,
 * style, layout and effects for any CanvasDrawing subtype. DrawingDto is the concrete form for
 * plain CanvasDrawing.
 */
using System;
using System.Linq;
using System.Xml.Serialization;
using OblaRo.Data;
using OblaRo.Drawing;
using OblaRo.Drawing.Effects;
using OblaRo.Extensions;


namespace OblaRo.Dto;


[XmlType("Drawing")]
public class DrawingDto : DrawingBaseDto<CanvasDrawing>
{
    #region Constructors

    public DrawingDto() { }

    /// <summary>
    /// No type-name suffix is passed, and Type is set to null after the base constructor has run.
    /// </summary>
    public DrawingDto(CanvasDrawing s) : base(s, null)
    {
        Type = null;
    }

    #endregion
    
}

public abstract class DrawingBaseDto<TDrawing> : CreateableDto<TDrawing> where TDrawing : CanvasDrawing
{
    #region Constructors

    protected DrawingBaseDto()
    {

    }

    protected DrawingBaseDto(string omitTypeNameSuffix) : base(omitTypeNameSuffix)
    {
    }

    /// <summary>
    /// Requires a non-null drawing; Shape, Style and Layout are dereferenced without checks.
    /// </summary>
    protected DrawingBaseDto(TDrawing s, string omitTypeNameSuffix = null) : base(s, omitTypeNameSuffix)
    {
        Id = s.Id;
        Shape = new ShapeDto(s.Shape);
        Style = new StyleDto(s.Style);
        ZIndex = s.ZIndex;
        Layout = new LayoutDto(s.Layout);
        // Effects stays null for a drawing without effects, so the serializer writes no Effects
        // element.
        if (s.Effects.Any())
        {
            Effects = s.Effects.Select(e => new EffectDto(e)).ToArray();
        }
    }

    #endregion

    /// <summary>
    /// Id and ZIndex are always overwritten, even with 0 from a DTO that lacks them. Style is
    /// copied into the destination's existing Style object, while Layout and Shape are replaced by
    /// newly created instances when their DTOs produce one.
    /// </summary>
    public override void CopyTo(TDrawing destination, bool deepCopy = false)
    {
        destination.Id = Id;
        destination.ZIndex = ZIndex;

        if (Style.TryCreate(out var style))
        {
            style.CopyTo(destination.Style, deepCopy);
        }

        if (Layout.TryCreate(out var layout))
        {
            destination.Layout = layout;
        }
        if (Shape.TryCreate(out var shape))
        {
            destination.Shape = shape;
        }

        // The destination's effects are replaced only when TryCreateEach succeeds; otherwise they
        // keep their current items.
        if (Effects.TryCreateEach(out var effects))
        {
            destination.Effects.SetItems(effects);
        }

    }

    #region Properties

    public int Id { get; set; }
    public StyleDto Style { get; set; }
    public ShapeDto Shape { get; set; }
    public int ZIndex { get; set; }
    public EffectDto[] Effects { get; set; }
    public LayoutDto Layout { get; set; }

    #endregion
}
