/*
 * DrawingVisual that shows a single source Drawing, optionally over a background rectangle with
 * the same bounds, for a CanvasDrawingVisual or effect-renderer owner. Setting SourceDrawing or
 * Background marks the visual stale only when the value changes. The inherited Render then redraws
 * it on demand through OnRender.
 */
using OblaRo.Drawing;
using OblaRo.Extensions;
using OblaRo.Threading;
using OblaRo.Spatial;
using System.Windows;
using System.Windows.Media;
using OblaRo.Windows.Controls;
using OblaRo.Services;
using Brush = System.Windows.Media.Brush;

namespace OblaRo.Controls;

public class OwnedDrawingVisual : OwnedDrawingVisualBase, IHasOwner
{
    System.Windows.Media.Drawing _sourceDrawing;
    Brush _background;

    public OwnedDrawingVisual(CanvasDrawingVisual owner) : this(owner, owner.CanvasContext)
    {
    }

    public OwnedDrawingVisual(EffectRenderer owner) : this(owner, owner.Owner.CanvasContext)
    {
    }
    
    public OwnedDrawingVisual(object owner, ICanvasContext canvasContext) : base(owner, canvasContext)
    {
        // The source drawing is wrapped in this group, so the high-quality bitmap scaling set on
        // the group applies to whatever drawing is placed inside.
        DrawingGroup = new DrawingGroup();
        
        RenderOptions.SetBitmapScalingMode(DrawingGroup, BitmapScalingMode.HighQuality);
    }

    public virtual void Clear()
    {
        Background = null;
        SourceDrawing = null;
    }

    protected override void OnRender()
    {
        // The render context is opened first, so the early returns still replace earlier content
        // with nothing, and a hidden visual or one without a drawing ends up empty.
        using var context = RenderOpen();

        if (!IsVisible)
        {
            return;
        }

        var sourceDrawing = SourceDrawing;

        if (sourceDrawing is null)
        {
            return;
        }
        
        if (Background is { } bg)
        {
            // The background fills exactly the drawing's bounds, so it covers no area outside the
            // drawing.
            context.DrawRectangle(bg, null, sourceDrawing.Bounds);
        }

        context.DrawDrawing(DrawingGroup);
    }

    protected DrawingGroup DrawingGroup { get; }

    public Brush Background
    {
        get => _background;
        set
        {
            if (!PropertyHelper.Set(ref _background, value))
            {
                return;
            }
            
            InvalidateRender();
        }
    }

    public System.Windows.Media.Drawing SourceDrawing
    {
        get => _sourceDrawing;
        set
        {
            if (!PropertyHelper.Set(ref _sourceDrawing, value))
            {
                return;
            }
            
            DrawingGroup.Children.Clear();

            if (value != null)
            {
                DrawingGroup.Children.Add(value);
            }
            
            InvalidateRender();
        }
    }
}
