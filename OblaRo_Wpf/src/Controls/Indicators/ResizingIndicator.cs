/*
 * Shows the handles for resizing or stretching a selected drawing, layered at ZIndex 1 and
 * starting fully transparent. Styling gives white handles with 2-wide frozen pens taken from the
 * outline brush, and holding Alt hides the extent. Dragging the bounds starts a StretchInteraction
 * when the item allows stretching and Control is up; otherwise the base bounds interaction runs.
 * Edge handles are 10-unit strips along each side, inset from the corners, and angle constraint
 * during a stretch applies to corner drags without Shift.
 */
using System;
using OblaRo.Collections;
using OblaRo.Devices;
using OblaRo.Drawing;
using OblaRo.Drawing.Annotations;
using OblaRo.Extensions;
using OblaRo.Spatial;
using OblaRo.ViewModels;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Brushes = System.Windows.Media.Brushes;
using OblaRo.Windows.Controls.Indicators;

namespace OblaRo.Controls.Indicators;

public class ResizingIndicator : ManipulationIndicator {
    public ResizingIndicator(ItemVisual<CanvasDrawing> target, ICanvasViewModel canvasViewModel) : base(target, canvasViewModel) {
        ZIndex = 1;
        Opacity = 0;
    }
    
    protected override void UpdateIndicatorStyle() {
        base.UpdateIndicatorStyle();

        // Frozen pens are immutable, which lets WPF share them across renders. No pens are made
        // when there is no outline stroke.
        if (Stroke != null) {
            VertexHandleStroke = new Pen(Stroke.Brush, 2);
            VertexHandleStroke.Freeze();
            EdgeHandleStroke = new Pen(Stroke.Brush, 2);
            EdgeHandleStroke.Freeze();
        }
        
        HandleFill = Brushes.White;
        // The Alt state is read when the style is updated, not live.
        IsExtentVisible = !Keyboard.Modifiers.HasFlag(ModifierKeys.Alt);    
    }

    /// <summary>
    /// For a callout annotation under the select tool, a hovered part's own cursor is forced. Every
    /// other case uses the base behaviour.
    /// </summary>
    protected override void UpdateCursor(IndicatorPart? mouseOver) {
        bool isManualPlacedCallout = (Target?.Item as AnnotationDrawing)?.Owner is CalloutAnnotation;
        bool isEditMode = CanvasContext?.Settings.ToolSettings.Tool == CanvasTool.Select;
        
        if (isManualPlacedCallout && isEditMode) {
            if (mouseOver?.Cursor != null) {
                Cursor = mouseOver.Cursor;
                ForceCursor = true;
                return;
            }
        }
        
        base.UpdateCursor(mouseOver);
    }
    
    protected override bool BeginBoundsInteraction(CancellationToken token) {
        if (Item.CanUserStretch && !IsControlPressed) {
            return this.BeginMouseInteraction<StretchInteraction>(token);
        }

        return base.BeginBoundsInteraction(token);
    }
    
    /// <summary>
    /// Edges are indexed 0 top, 1 right, 2 bottom and 3 left, and any other index throws. For
    /// example, with bounds at left 0, top 0, width 100 and height 50, the base rect is X -5, Y -5,
    /// width 90, height 40. Edge 0 becomes X 5, Y -5, width 90, height 10, a strip centred on the
    /// top edge from x 5 to 95. Edge 1 becomes X 95, Y 5, width 10, height 40, centred on x 100.
    /// Math.Max keeps the length at least DefaultOffset for tiny bounds.
    /// </summary>
    protected override GeometryDrawing CreateEdgeHandle(int edgeIndex, Extent bounds) {
        var rect = new System.Windows.Rect {
            X = -5,
            Y = -5,
            Width = Math.Max(Tolerance.DefaultOffset.Value, bounds.Width - 10),
            Height = Math.Max(Tolerance.DefaultOffset.Value, bounds.Height - 10)
        };
        
        switch (edgeIndex) {
            case 0:
                rect.X += bounds.Left + 10;
                rect.Y += bounds.Top;
                rect.Height = 10;
                break;
            case 1:
                rect.X += bounds.Right;
                rect.Y += bounds.Top + 10;
                rect.Width = 10;
                break;
            case 2:
                rect.X += bounds.Left + 10;
                rect.Y += bounds.Bottom;
                rect.Height = 10;
                break;
            case 3:
                rect.X += bounds.Left;
                rect.Y += bounds.Top + 10;
                rect.Width = 10;
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(edgeIndex));
        }

        // The corners are rounded with a radius of 1, and the drawing is frozen before it is
        // returned.
        var geo = new RectangleGeometry(rect, 1, 1);
        var drawing = new GeometryDrawing(HandleFill, EdgeHandleStroke, geo);
        drawing.Freeze();
        return drawing;
    }
    
    /// <summary>
    /// During a stretch, corner drags keep their angle unless Shift is held. Other interactions use
    /// the base rule.
    /// </summary>
    protected override bool IsAngleConstrained {
        get {
            if (Interaction is StretchInteraction) {
                return IsDraggingCornerHandle && !IsShiftPressed;
            }

            return base.IsAngleConstrained;
        }
    }
}
