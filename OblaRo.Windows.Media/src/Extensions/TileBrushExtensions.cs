using System.Windows;
using System.Windows.Media;
using OblaRo.Spatial;

namespace OblaRo.Windows.Extensions
{
    public static class TileBrushExtensions
    {
        /// <summary>
        /// Shows the viewport's part of the brush's content: the view box is the viewport's
        /// bounds, in the content's own units.
        /// </summary>
        public static void SetView(this TileBrush brush, Viewport view)
        {
            var bounds = view.Bounds;
            brush.ViewboxUnits = BrushMappingMode.Absolute;
            brush.Viewbox = new Rect(bounds.X, bounds.Y, bounds.Width, bounds.Height);
        }
    }
}
