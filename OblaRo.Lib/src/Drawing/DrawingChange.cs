/*
 * Base for changes to a single drawing, holding the target drawing and static helpers that write a
 * stored data object back into its style, layout or shape. Each helper turns the data object into
 * a new instance and does nothing if that fails. Layout and shape are copied into the drawing's
 * existing object when the exact types match, and otherwise the new instance replaces it. Style is
 * always copied into the existing object.
 */
using OblaRo.Data;
using OblaRo.Spatial;

namespace OblaRo.Drawing
{
    /// <summary>
    /// Base class for drawing changes.
    /// </summary>
    public class DrawingChange : CanvasChange
    {
        public DrawingChange(CanvasDrawing drawing)
        {
            Drawing = drawing;
        }

        /// <summary>
        /// The target's Style object is never replaced. Filled styles go through the FilledStyle
        /// CopyTo overload, and every other style goes through the general one.
        /// </summary>
        public static void ApplyStyle(IDataObject style, CanvasDrawing target)
        {
            if (style.TryCreateInstance<Style>(out var copy))
            {
                // Don't create new instance in this case. It's important for the instance to stay the same since it's the model for the property grid
                if (copy is FilledStyle filledCopy && target.Style is FilledStyle filledTarget)
                {
                    filledCopy.CopyTo(filledTarget, true, true);
                }
                else
                {
                    copy.CopyTo(target.Style, true);
                }
            }
        }

        public static void ApplyLayout(IDataObject layout, CanvasDrawing target)
        {
            if (layout.TryCreateInstance<Layout>(out var copy))
            {
                // Requires an exact runtime type match; a subclass or a different layout type is
                // assigned as a whole new object instead.
                if (copy.GetType() == target.Layout.GetType())
                {
                    copy.CopyTo(target.Layout, true);
                }
                else
                {
                    target.Layout = copy;
                }
            }
        }

        public static void ApplyShape(IDataObject shape, CanvasDrawing target)
        {
            if (shape.TryCreateInstance<Shape>(out var copy))
            {
                // Uses the same type rule as ApplyLayout, but with the shape's three-argument
                // CopyTo.
                if (copy.GetType() == target.Shape.GetType())
                {
                    copy.CopyTo(target.Shape, true, false);
                }
                else
                {
                    target.Shape = copy;
                }
            }
        }

        protected CanvasDrawing Drawing { get; }
        /// <summary>
        /// Reads 0 when Drawing is null.
        /// </summary>
        public int DrawingId => Drawing?.Id ?? 0;
    }
}
