/*
 * Draws the indicator for a selected drawing, with white-filled handles outlined in the selection
 * stroke's brush. Shapes with more points than the vertex editing threshold show their extent box
 * instead of vertex handles, and holding Alt on a non-rectangular target switches between the two
 * modes. A translucent dark outline is added beneath strongly opaque strokes.
 */
using OblaRo.Services;
using OblaRo.ViewModels;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using System.Windows.Media;

namespace OblaRo.Windows.Controls.Indicators
{
    public class SelectionIndicator : ManipulationIndicator
    {
        public SelectionIndicator(ItemVisual<Drawing.CanvasDrawing> target, ICanvasViewModel canvasViewModel)
            : base(target, canvasViewModel)
        {
        }

        protected override void UpdateIndicatorStyle()
        {
            base.UpdateIndicatorStyle();

            if (Stroke is { } stroke)
            {
                VertexHandleStroke = new Pen(stroke.Brush, 2);
                EdgeHandleStroke = new Pen(stroke.Brush, 2);
            }

            HandleFill = Brushes.White;

            var threshold = CanvasViewModel.CanvasContext.AppSettings.PresentationSettings.VertexEditingThreshold;
            var isVertexEditingThresholdExceeded = Target.Item.Shape.Points.Count > threshold;

            IsExtentVisible |= isVertexEditingThresholdExceeded;
            IsVertexEditingEnabled &= !isVertexEditingThresholdExceeded;

            // The Alt check runs after the threshold check, so it overrides it. With a threshold
            // of 100 and 150 points, extent is set to visible and vertex editing to disabled, and
            // then Alt flips them to hidden and enabled.
            if (!IsTargetRectangular && Keyboard.Modifiers.HasFlag(ModifierKeys.Alt))
            {
                IsExtentVisible = !IsExtentVisible;
                IsVertexEditingEnabled = !IsVertexEditingEnabled;
            }
        }

        protected override IReadOnlyList<IndicatorPart> GetIndicatorParts(out GeometryDrawing? targetDrawing)
        {
            var parts = base.GetIndicatorParts(out targetDrawing);

            // If the user cannot select the item, HitCondition.None makes the shadow stroke
            // unhittable.
            var hitCondition = Item.CanUserSelect ? Drawing.HitCondition.IncludeHidden : Drawing.HitCondition.None;

            // A null anywhere in the chain makes the comparison false, so drawings without a pen
            // or brush get no shadow.
            if (targetDrawing?.Pen?.Brush?.Opacity > 0.5)
            {
                var thickness = targetDrawing.Pen?.Thickness ?? 5;

                // An alpha of 102 out of 255 is about 40 percent black. The pen is one unit wider
                // than the target's, so a pen of 3 gives a shadow of 4 that shows half a unit past
                // each side.
                var stroke = new Pen(new SolidColorBrush(Color.FromArgb(102, 0, 0, 0)), thickness + 1);
                var shadowDrawing = new GeometryDrawing(null, stroke, targetDrawing.Geometry);
                var shadowIndicatorStroke = new IndicatorStroke(shadowDrawing, hitCondition);

                parts = parts.Prepend(shadowIndicatorStroke).ToList();
            }

            return parts;
        }
    }
}
