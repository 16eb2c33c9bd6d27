/*
 * Represents one drawable, hit-testable piece of an indicator: a GeometryDrawing together with the
 * areas of it that respond to hits, the hit condition and the cursor shown over it. Subclasses set
 * these choices in their constructors and implement Clone.
 */
using System.Windows.Input;
using OblaRo.Drawing;
using OblaRo.Extensions;
using System.Windows.Media;

namespace OblaRo.Windows.Controls.Indicators
{
    public abstract class IndicatorPart : ObservableObject, ICanClone<IndicatorPart>
    {
        public abstract IndicatorPart Clone(bool deepCopy = false);

        protected IndicatorPart(GeometryDrawing drawing, HittablePart hitPart, HitCondition hitCondition)
        {
            HitPart = hitPart;
            Drawing = drawing;
            HitCondition = hitCondition;
        }

        #region ICanClone Members -

        object ICanClone.Clone(bool deepCopy) => Clone(deepCopy);

        #endregion

        #region Object Members -

        public override string ToString()
        {
            return this.ToDiagnostic(Drawing);
        }

        #endregion

        #region Methods -

        /// <summary>
        /// Returns false and draws nothing when there is no drawing, so a caller can tell whether
        /// anything was rendered.
        /// </summary>
        public bool Render(DrawingContext context)
        {
            if (Drawing is not { } drawing)
                return false;

            context.DrawDrawing(drawing);
            return true;
        }

        /// <summary>
        /// Whether the area touches the part where it is hittable; a handle is hit anywhere on
        /// its shape.
        /// </summary>
        public bool HitTest(Spatial.Extent area)
        {
            // A part marked HittablePart.None, or one whose drawing has no geometry, is never hit.
            if (HitPart == HittablePart.None || Drawing?.Geometry is not { } geometry)
                return false;

            // The handle flag is replaced by Fill | Stroke so a handle reacts across its whole
            // shape; other parts pass their own flag, so an IndicatorStroke is tested against its
            // pen outline only.
            var parts = HitPart.HasFlag(HittablePart.Handle) ? HittablePart.Fill | HittablePart.Stroke : HitPart;
            return geometry.IsHit(Drawing.Pen, area, parts);
        }

        #endregion

        #region Properties - Accessible

        public Cursor Cursor { get; protected set; }
        public GeometryDrawing Drawing { get; }
        public HittablePart HitPart { get; }
        public HitCondition HitCondition { get; }

        #endregion
    }
}
