/*
 * Canvas drawing whose default layout is a PositionedLayout. Layout re-exposes it by that type, so
 * TimelineDrawing can read and set its X offset.
 */
using OblaRo.Spatial;
using OblaRo.Services;

namespace OblaRo.Drawing;

public class TimelineContentContainer : CanvasDrawing<FilledStyle>
{
    public TimelineContentContainer(ICanvasContext ctx) 
        : base(new(), ctx)
    {
    }

    protected override Layout CreateDefaultLayout()
    {
        return new PositionedLayout();
    }
    
    public new PositionedLayout Layout => (PositionedLayout)base.Layout;
}
