/*
 * Renders an overlay effect as a rectangle filled with the effect colour over the owner item's
 * bounds. It draws into the owner's OverlayContent instead of its Background and is marked as
 * needing a mask. If another overlay renderer on the same container already has a drawing for an
 * equivalent effect, this one clears its own drawing so the colour is not stacked twice.
 */
using OblaRo.Drawing;
using OblaRo.Drawing.Effects;
using OblaRo.Extensions;
using OblaRo.Spatial;
using System.Linq;
using System.Windows.Media;
using OblaRo.Windows.Controls;
using SolidColorBrush = System.Windows.Media.SolidColorBrush;

namespace OblaRo.Controls;

public sealed class OverlayEffectRenderer : EffectRenderer<OverlayEffect>
{
    public OverlayEffectRenderer(OverlayEffect effect, CanvasDrawingVisual owner) : base(effect, owner)
    {
        IsMaskRequired = true;
    }

    OwnedDrawingVisual Overlay { get; set; }

    protected override void OnAttaching()
    {
        // Set before base.OnAttaching, so the base and OnAttached work with the overlay container.
        Target = Owner.OverlayContent;

        base.OnAttaching();
    }

    protected override void OnAttached()
    {
        base.OnAttached();

        Overlay = new OwnedDrawingVisual(this);

        Target.Children.Add(Overlay);
    }

    protected override void OnDetached()
    {
        base.OnDetached();

        Target.Children.Remove(Overlay);

        Overlay = null;
    }

    protected override bool OnUpdating()
    {
        var itemVisible = Owner.IsItemVisible;
        var parentDrawing = Target;

        Overlay.IsVisible = itemVisible;

        base.OnUpdating();

        // Collection may change at any time, so we must grab a snapshot.
        var visuals = parentDrawing.Children.OfType<OwnedDrawingVisual>().Where(d => d.Owner is OverlayEffectRenderer r && r != this && r.Overlay.Drawing != null && r.Effect.IsEquivalent(Effect)).ToArray();
        
        if (visuals.Any())
        {
            Overlay.SourceDrawing = null;
            Overlay.Render();
            
            // Returning false makes Update skip OnUpdated, since nothing was drawn.
            return false;
        }

        var geo = new RectangleGeometry(Owner.Item.Bounds.ToRect());
        var drawing = new GeometryDrawing(new SolidColorBrush(Effect.Color.ToWpfColor()), null, geo);
        
        // Freezing makes the drawing immutable, so WPF can render it without tracking changes and
        // it can be shared across threads.
        drawing.Freeze();
        
        Overlay.SourceDrawing = drawing;
        
        Overlay.Render();

        return true;
    }
}
