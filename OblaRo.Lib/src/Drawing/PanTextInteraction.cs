/*
 * Restricts panning of a ScrollingTextDrawing target to vertical movement of its text container
 * and caps how far down that container can go. OnBegin takes a snapshot of the container layout.
 * OnCancel puts that snapshot back, and OnEnd turns it into a layout change merged with the base
 * change, so a pan must begin before it is ended. Both of those clear the snapshot afterwards.
 */
using System;
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.Spatial;

namespace OblaRo.Drawing;

public class PanTextInteraction : PanInteraction
{
    private IDataObject? _initialTextContainerLayout;

    public PanTextInteraction()
    {
    }

    /// <summary>
    /// A pan of text that moves on its own over <paramref name="duration"/> (see
    /// BehavioralTextSettings).
    /// </summary>
    public PanTextInteraction(TimeSpan duration)
    {
        Duration = duration;
    }

    /// <summary>
    /// The time the panned text's own movement takes; zero for a plain pan.
    /// </summary>
    public TimeSpan Duration { get; }

    public override bool Pan(ref Vector offset)
    {
        // Setting the offset to zero along with returning false tells the caller that no movement
        // was applied.
        if (!Target.CanUserPan)
        {
            offset = Vector.Zero;
            return false;
        }
        if (Target is not ScrollingTextDrawing tl)
        {
            offset = Vector.Zero;
            return false;
        }
        // Only the vertical part of the offset is kept and applied to the container.
        offset = new Vector(0, offset.Y);
        var pos = tl.TextContainer.Layout.Y + offset.Y;
        var tlHeight = tl.TextContainer.Transforms.LayoutSize.Height;
        var halfTlHeight = tlHeight / 2;
        // The container's Y may not go above half its layout height. For example, height 200 and Y
        // 90 with a 30 offset gives 120, which is capped at 100. No lower bound is applied.
        if (pos > halfTlHeight)
        {
            pos = halfTlHeight;
        }
        tl.TextContainer.Layout.Y = pos;
        return true;
    }

    protected override void OnBegin()
    {
        base.OnBegin();
        if (Target is ScrollingTextDrawing tl)
        {
            _initialTextContainerLayout = tl.TextContainer.Layout.ToDataObject();
        }
    }

    protected override void OnCancel()
    {
        // Target is read before the base cancel runs, and that captured value is the one the
        // restore below checks.
        var target = Target;
        base.OnCancel();
        if (target is ScrollingTextDrawing tl)
        {
            var initialLayout = _initialTextContainerLayout;
            if (initialLayout is not null)
            {
                DrawingChange.ApplyLayout(initialLayout, tl.TextContainer);
            }
        }
        _initialTextContainerLayout = null;
    }

    protected override CanvasChange? OnEnd()
    {
        var target = Target;
        var change = base.OnEnd();
        if (target is ScrollingTextDrawing tl)
        {
            // The layout change records the container together with the snapshot from OnBegin,
            // combined with whatever change the base produced.
            change = CanvasChange.Create(change, new DrawingLayoutChange(tl.TextContainer, _initialTextContainerLayout));
        }
        _initialTextContainerLayout = null;
        return change;
    }
}
