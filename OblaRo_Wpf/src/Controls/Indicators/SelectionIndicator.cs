/*
 * The default indicator for a selected drawing. It draws white handles with pens from the outline
 * brush and chooses between vertex handles and an extent box based on the vertex count and the Alt
 * key. Fairly opaque target outlines get a translucent dark halo drawn beneath them.
 */
using System.Collections.Generic;
using OblaRo.Collections;
using OblaRo.Devices;
using OblaRo.Drawing;
using OblaRo.Extensions;
using OblaRo.Spatial;
using OblaRo.ViewModels;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Brushes = System.Windows.Media.Brushes;
using OblaRo.Windows.Controls.Indicators;
using SolidColorBrush = System.Windows.Media.SolidColorBrush;
using Color = System.Windows.Media.Color;

namespace OblaRo.Controls.Indicators;

public class SelectionIndicator : ManipulationIndicator {
    public SelectionIndicator(ItemVisual<CanvasDrawing> target, ICanvasViewModel canvasViewModel) : base(target, canvasViewModel) {
    }

    protected override void UpdateIndicatorStyle() {
        base.UpdateIndicatorStyle();
        
        if (Stroke != null) {
            VertexHandleStroke = new Pen(Stroke.Brush, 2);
            EdgeHandleStroke = new Pen(Stroke.Brush, 2);
        }
        
        HandleFill = Brushes.White;
        
        // Show the extent instead of vertex handles when the shape has too many vertices.
        var vertexCount = Target.Item.Shape.Points.Count;
        var vertexThreshold = CanvasViewModel.CanvasContext.Settings.VertexEditingThreshold;
        var renderDebugStyle = vertexCount > vertexThreshold;
        
        IsExtentVisible |= renderDebugStyle;
        IsVertexEditingEnabled &= !renderDebugStyle;

        // Alt swaps the two modes, but only for shapes that are not rectangular.
        if (!IsTargetRectangular && Keyboard.Modifiers.HasFlag(ModifierKeys.Alt)) {
            IsExtentVisible = !IsExtentVisible;
            IsVertexEditingEnabled = !IsVertexEditingEnabled;
        }        
    }
    
    /// <summary>
    /// The halo is black at alpha 0x66 and one unit wider than the target's pen. It is prepended so
    /// it renders beneath the other parts, and it is added only when the pen brush's opacity
    /// exceeds 0.5; a null pen or brush skips it. The halo is hit-testable only if the item allows
    /// user selection.
    /// </summary>
    protected override IReadOnlyList<IndicatorPart> GetIndicatorParts(out GeometryDrawing? targetDrawing) {
        var baseParts = base.GetIndicatorParts(out targetDrawing);
        var hitCondition = Item.CanUserSelect ? HitCondition.Anything : HitCondition.Nothing;

        if (targetDrawing?.Pen?.Brush?.Opacity > 0.5) {
            var thickness = targetDrawing.Pen?.Thickness ?? 5;
            var haloPen = new Pen(new SolidColorBrush(Color.FromArgb(0x66, 0, 0, 0)), thickness + 1);
            baseParts = baseParts.Prepend(new IndicatorStroke(new GeometryDrawing(null, haloPen, targetDrawing.Geometry), hitCondition)).ToList();    
        }

        return baseParts;
    }
}
