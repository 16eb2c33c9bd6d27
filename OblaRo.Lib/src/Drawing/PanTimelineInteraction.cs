/*
 * Hands pans on a TimelineDrawing to its own PanContent and brackets each pan with a snapshot of
 * the content container's layout taken in OnBegin. OnCancel reapplies that snapshot. OnEnd
 * refreshes the ticks and records a layout change from the snapshot merged with the base change.
 * Both clear the snapshot afterwards.
 */
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.Spatial;

namespace OblaRo.Drawing;

public class PanTimelineInteraction : PanInteraction
{
    private IDataObject? _initialContentContainerLayout;

    public override bool Pan(ref Vector offset)
    {
        // A null Target is rejected here as well, with the offset set to zero so the caller sees
        // no movement.
        if (Target?.CanUserPan != true)
        {
            offset = Vector.Zero;
            return false;
        }
        if (Target is not TimelineDrawing tl)
        {
            offset = Vector.Zero;
            return false;
        }
        return tl.PanContent(ref offset);
    }

    protected override void OnBegin()
    {
        base.OnBegin();
        if (Target is TimelineDrawing tl)
        {
            _initialContentContainerLayout = tl.ContentContainer.Layout.ToDataObject();
        }
    }

    protected override void OnCancel()
    {
        var target = Target;
        base.OnCancel();
        var initialLayout = _initialContentContainerLayout;
        if (target is TimelineDrawing tl && initialLayout is not null)
        {
            DrawingChange.ApplyLayout(initialLayout, tl.ContentContainer);
        }
        _initialContentContainerLayout = null;
    }

    protected override CanvasChange? OnEnd()
    {
        var target = Target;
        var change = base.OnEnd();
        var initialLayout = _initialContentContainerLayout;
        // Without a snapshot from OnBegin, neither the tick refresh nor the layout change happens,
        // and only the base change is returned.
        if (target is TimelineDrawing tl && initialLayout is not null)
        {
            tl.UpdateTicks();
            change = CanvasChange.Create(
                change,
                new DrawingLayoutChange(tl.ContentContainer, initialLayout));
        }
        _initialContentContainerLayout = null;
        return change;
    }
}
