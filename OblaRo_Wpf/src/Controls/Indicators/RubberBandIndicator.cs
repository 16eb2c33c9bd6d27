/*
 * Outlines a shape while it is being placed, using a black 2-wide round-joined stroke with a soft
 * white glow, layered at ZIndex 4 above the other indicators. Every constructor ends in the one
 * that takes a proxy visual. CreateTargetProxy builds that proxy as a transparent-filled
 * CanvasDrawing over the shape, laid out by a ProxyLayout over the given transforms. The drawing
 * the shape belongs to is kept as PendingTarget, and the proxy item holds a reference for as long
 * as the indicator is loaded.
 */
using OblaRo.Collections;
using OblaRo.Devices;
using OblaRo.Drawing;
using OblaRo.Extensions;
using OblaRo.Spatial;
using OblaRo.ViewModels;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;
using OblaRo.Services;
using SolidColorBrush = System.Windows.Media.SolidColorBrush;

namespace OblaRo.Controls.Indicators;

public class RubberBandIndicator : PlacementIndicator {
    /// <summary>
    /// PendingTarget is null when this overload is used.
    /// </summary>
    public RubberBandIndicator(Shape shape, ILayoutTransforms transforms, ICanvasViewModel canvasViewModel) :
        this(shape, transforms, null!, canvasViewModel) {
    }
    
    /// <summary>
    /// The outline uses the pending target's shape under the supplied transforms rather than the
    /// target's own layout.
    /// </summary>
    public RubberBandIndicator(ItemVisual<CanvasDrawing> pendingTarget, ILayoutTransforms transforms, ICanvasViewModel canvasViewModel) : 
        this(pendingTarget.Item.Shape, transforms, pendingTarget, canvasViewModel) {
    }

    public RubberBandIndicator(Shape shape, ILayoutTransforms transforms, ItemVisual<CanvasDrawing> pendingTarget, 
        ICanvasViewModel canvasViewModel) :
        this(CreateTargetProxy(shape, transforms, canvasViewModel.CanvasContext), pendingTarget, canvasViewModel) {
    }
    
    public RubberBandIndicator(ItemVisual<CanvasDrawing> targetProxy, ItemVisual<CanvasDrawing> pendingTarget, ICanvasViewModel canvasViewModel) : 
        base(targetProxy, canvasViewModel) {

        PendingTarget = pendingTarget;
        ZIndex = 4;
    }

    protected override void UpdateIndicatorStyle() {
        base.UpdateIndicatorStyle();

        Stroke = new Pen {
            LineJoin = PenLineJoin.Round,
            Thickness = 2,
            Brush = new SolidColorBrush {
                Color = Colors.Black,
                Opacity = 1
            }
        };

        Stroke.Freeze();

        // With a shadow depth of 0 the glow spreads evenly around the stroke, so Direction has no
        // visible offset and the black line stays readable on dark backgrounds.
        var effect = new DropShadowEffect {
            Color = Colors.White,
            Opacity = 0.8,
            Direction = 270,
            ShadowDepth = 0,
            BlurRadius = 2,
            RenderingBias = RenderingBias.Performance,
        };
        
        effect.Freeze();
        Effect = effect;
    }
    
    /// <summary>
    /// The reference is taken before the base load and released after the base unload, so it spans
    /// the whole loaded period.
    /// </summary>
    protected override void OnLoaded() {
        Target.Item.AddReference();
        base.OnLoaded();
    }

    protected override void OnUnloaded() {
        base.OnUnloaded();
        Target.Item.RemoveReference();
    }
    
    public static ItemVisual<CanvasDrawing> CreateTargetProxy(Shape shape, ILayoutTransforms transforms,
        ICanvasContext canvasContext) {
        var layoutProxy = new CanvasDrawing<FilledStyle>(shape) {
            Style = { 
                Fill = Drawing.Brushes.Transparent,
            },
            Layout = new ProxyLayout(transforms)
        };

        return new ItemVisual<CanvasDrawing>(layoutProxy, canvasContext);
    }
    
    public ItemVisual<CanvasDrawing> PendingTarget { get; }
}
