using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.Spatial;
using OblaRo.Utils;
using System;
using System.Collections.Generic;
using Fit = OblaRo.Graphics.Layout.Fit;
using HorizontalAlign = OblaRo.Graphics.Layout.HorizontalAlign;
using VerticalAlign = OblaRo.Graphics.Layout.VerticalAlign;


namespace OblaRo.Drawing
{
    /// <summary>
    /// Describes the behavior of a <see cref="CanvasDrawing"/> that fits within the layout bounds and may be
    /// aligned and zoomed within the layout.
    /// </summary>
    /// <remarks>
    /// The position and size of the underlying drawing is relative to the
    /// parent's <see cref="ILayoutTransforms.LayoutBounds">layout bounds</see>.
    /// </remarks>
    public class FitLayout : Layout<FitLayout>
    {
        /// <summary>
        /// Create a new instance of the <see cref="FitLayout"/> class.
        /// </summary>
        public FitLayout()
        {
            // The layout subscribes to its own viewport so any change to the fit range raises this
            // layout's Changed event; the viewport is never replaced, which keeps the subscription
            // valid.
            this.FitRange = new Viewport();
            this.FitRange.Changed += this.HandleFitRangeChanged;
        }

        /// <summary>
        /// Provides the viewport that contains the fitting configuration of the associated <see cref="CanvasDrawing"/>
        /// </summary>
        public Viewport FitRange { get; }

        /// <summary>
        /// Gets and sets the fit behavior of the layout
        /// </summary>
        public Fit Fit
        {
            get => this._fit;
            set
            {
                // SetProperty returns false when the value is unchanged, so no Changed or
                // PropertyChanged event is raised for a redundant assignment.
                if (!this.Notifier.SetProperty(ref _fit, value, out _, true, nameof(this.Fit)))
                {
                    return;
                }

                this.OnChanged();
                this.OnPropertyChanged(nameof(this.Fit));
            }
        }

        /// <summary>
        /// Gets and sets the horizontal alignment behavior of the layout 
        /// </summary>
        public HorizontalAlign HorizontalAlign
        {
            get => this._horizontalAlign;
            set
            {
                if (!this.Notifier.SetProperty(ref _horizontalAlign, value, out _, true, nameof(this.HorizontalAlign)))
                {
                    return;
                }

                this.OnChanged();
                this.OnPropertyChanged(nameof(this.HorizontalAlign));
            }
        }

        /// <summary>
        /// Gets and sets the vertical alignment behavior of the layout 
        /// </summary>
        public VerticalAlign VerticalAlign
        {
            get => this._verticalAlign;
            set
            {
                if (!this.Notifier.SetProperty(ref _verticalAlign, value, out _, true, nameof(this.VerticalAlign)))
                {
                    return;
                }

                this.OnChanged();
                this.OnPropertyChanged(nameof(this.VerticalAlign));
            }
        }

        /// <summary>
        /// Returns a <see cref="string"/> representation of the object
        /// </summary>
        /// <returns>A <see cref="string"/></returns>
        public override string ToString()
        {
            return this.ToDiagnostic(this.FitRange.Bounds);
        }

        /// <summary>
        /// Interpolates a <see cref="FitLayout"/> between two states.
        /// </summary>
        /// <param name="percent">The interpolation percentage in the range [0, 1]</param>
        /// <param name="final">The final layout (i.e. the layout with a percentage = 1)</param>
        /// <returns>An interpolated value of the layout</returns>
        public override FitLayout Interpolate(float percent, FitLayout final)
        {
            // Alignment and fit modes cannot be blended, so differing modes hold the starting
            // layout until percent reaches 1; only the fit range is
            // interpolated.
            if (percent >= 1)
            {
                return final;
            }
            else if (percent <= 0 || 
                this.IsEquivalent(final) || 
                this.HorizontalAlign != final.HorizontalAlign ||
                this.VerticalAlign != final.VerticalAlign || 
                this.Fit != final.Fit)
            {
                return this;
            }
            else
            {
                // Interpolation works on normalized bounds so both layouts blend in the same unit
                // space regardless of their full sizes.
                var finalRange = final.FitRange.NormalizedBounds;
                var thisRange = this.FitRange.NormalizedBounds;

                // Linear blend of origin and size; for example a top-left of (0, 0) to (0.5, 0.5)
                // at percent 0.5 gives (0.25, 0.25).
                var origin = (finalRange.TopLeft - thisRange.TopLeft) * percent;
                Vector size = (finalRange.Size.ToVector() - thisRange.Size.ToVector()) * percent;

                // A clone is modified so neither endpoint layout is changed by the animation.
                var iLayout = (FitLayout)this.Clone(true);
                Point p = thisRange.TopLeft + origin;
                var s = thisRange.Size + size.ToSize();
                iLayout.FitRange.NormalizedBounds = new Extent(p, s);
                return iLayout;
            }
        }

        /// <summary>
        /// Identifies if the object is equivalent to the other, subject to an optional tolerance
        /// </summary>
        /// <param name="other">The other <see cref="object"/></param>
        /// <param name="tolerance">An optional tolerance by which to qualify equivalence</param>
        /// <returns>True if the objects are equivalent, otherwise false</returns>
        public sealed override bool IsEquivalent(object other, Tolerance tolerance)
        {
            if (!(other?.GetType() == this.GetType()) ||
                !(other is FitLayout that) ||
                that.HorizontalAlign != this.HorizontalAlign ||
                that.VerticalAlign != this.VerticalAlign ||
                that.Fit != this.Fit)
            {
                return false;
            }

            return that.FitRange.IsEquivalent(this.FitRange, tolerance);
        }

        /// <summary>
        /// Updates transforms.
        /// </summary>
        /// <param name="parentTransforms">The parent transforms</param>
        /// <param name="result">The result of the update operation</param>
        /// <returns>An instance of <see cref="LayoutTransformChanges"/></returns>
        public override LayoutTransformChanges UpdateTransforms(ILayoutTransforms? parentTransforms, LayoutTransforms result)
        {
            // With no parent or a zero parent size there is nothing to fit into, so transforms are
            // left untouched.
            if (parentTransforms == null || parentTransforms.LayoutSize.IsEquivalentToZero())
            {
                return LayoutTransformChanges.None;
            }

            var fitRange = this.FitRange.NormalizedBounds;
            var fitBounds = this.FitRange.Bounds;
            var fullSize = this.FitRange.FullSize;
            var parentSize = parentTransforms.LayoutSize;
            // An invalid or empty fit range would divide by zero in the scale calculation, so the
            // base identity layout is used instead.
            if (!fitBounds.IsValid || fitBounds.Size.IsEquivalentToZero())
            {
                return base.UpdateTransforms(parentTransforms, result);
            }

            // If we are within the limits of the fit, position and determine the scaling factors required to fill the layout
            this.GetFitAlignment(out var fit, out var horizontalAlign, out var verticalAlign);

            float pw = 0;
            float ph = 0;
            var xScale = 1f;
            var yScale = 1f;
            switch (fit)
            {
                case Fit.Scaled:

                    // Scaled fit keeps the fit range's aspect ratio; when the range is relatively
                    // narrower than the parent, width is taken from the parent first, otherwise
                    // height.
                    var r = fitBounds.Aspect;
                    var rRatio = r.Ratio;
                    if (rRatio.IsLessThanAndNotEquivalent(parentSize.Aspect.Ratio))
                    {
                        pw = parentSize.Width;
                        // For example a 2:1 range in a 400 x 100 parent takes the else branch: pw
                        // = 100 * 2 = 200, ph = 100, scale = min(400/200, 100/100) = 1.
                        ph = pw / rRatio;
                    }
                    else
                    {
                        pw = parentSize.Height * rRatio;
                        ph = parentSize.Height;
                    }

                    // The smaller axis ratio is used for both axes so the result never overflows
                    // the parent.
                    xScale = yScale = Math.Min(parentSize.Width / pw, parentSize.Height / ph);
                    break;
                case Fit.Stretched:

                    // Stretched scales each dimension of the range independently so it fills the
                    // parent.
                    ph = fitBounds.Height;
                    pw = fitBounds.Width;
                    xScale = parentSize.Width / pw;
                    yScale = parentSize.Height / ph;
                    break;
            }

            // Apply the normalized size to the current size
            fitBounds = new Extent(fitBounds.X, fitBounds.Y, pw, ph);
            fitBounds = fitBounds.Scale(xScale, yScale);

            // Lastly apply the appropriate translate adjustments per alignment settings
            var fitScale = fitBounds.Size / fitRange.Size;
            const float half = .5f;

            float translateX;
            switch (horizontalAlign)
            {
                case HorizontalAlign.Left:
                    translateX = 0;
                    break;
                case HorizontalAlign.Right:
                    translateX = parentSize.Width - fitBounds.Width;
                    break;
                case HorizontalAlign.Center:
                    // Center and Middle offset by the fitted bounds,
                    // like the default branches.
                    translateX = (parentSize.Width - fitBounds.Width) * half;
                    break;

                default:
                    // Any other alignment value, including Fit, centres using the fitted bounds.
                    translateX = (parentSize.Width - fitBounds.Width) * half;
                    break;
            }
            var linearOffsetX = translateX;

            float translateY;
            switch (verticalAlign)
            {
                case VerticalAlign.Top:
                    translateY = 0;
                    break;
                case VerticalAlign.Bottom:
                    translateY = parentSize.Height - fitBounds.Height;
                    break;
                case VerticalAlign.Middle:
                    translateY = (parentSize.Height - fitBounds.Height) * half;
                    break;

                default:
                    translateY = (parentSize.Height - fitBounds.Height) * half;
                    break;
            }
            var linearOffsetY = translateY;

            // Reset the bounds for our translate calculations
            fitBounds = new Extent(linearOffsetX, linearOffsetY, fitBounds.Width, fitBounds.Height);

            // Update layout bounds to the fullscale size so that the absolute scale is correct when interacting with the drawing (i.e. drag, resize, etc.)
            var absoluteScale = new Vector(fitScale.Width / fullSize.Width, fitScale.Height / fullSize.Height);
            // Shifts the drawing so that the fit range's normalized origin lands on the aligned
            // position.
            var absoluteTranslate = new Vector(fitBounds.X - (fitRange.X * fitScale.Width), fitBounds.Y - (fitRange.Y * fitScale.Height));
            var lastTransforms = new ScaleTranslateMatrix { Scale = absoluteScale, Translate = absoluteTranslate };

            // Update the transforms with the new layout bounds (full scale) and single layout (crop) transforms
            return result.Update(fullSize, lastTransforms);
        }

        /// <summary>
        /// Gets the alignment strategies for this layout. 
        /// </summary>
        /// <param name="fit">The <see cref="Fit"/> alignment</param>
        /// <param name="horizontalAlign">The <see cref="HorizontalAlign"/> alignment</param>
        /// <param name="verticalAlign">The <see cref="VerticalAlign"/> alignment</param>
        protected void GetFitAlignment(
            out Fit fit,
            out HorizontalAlign horizontalAlign, 
            out VerticalAlign verticalAlign)
        {
            fit = this.Fit;
            horizontalAlign = this.HorizontalAlign;
            verticalAlign = this.VerticalAlign;
        }

        /// <summary>
        /// FitRange is copied into the existing viewport rather than replaced, preserving the
        /// Changed subscription; a null value leaves it unchanged.
        /// </summary>
        protected override void FillSerializableFields(IDataFields fields)
        {
            base.FillSerializableFields(fields);

            fields.ForType<FitLayout>()
                  .Add(nameof(this.FitRange),
                      r => r.FitRange,
                      (r, v) =>
                      {
                          if (v != null)
                          {
                              v.CopyTo(r.FitRange);
                          }
                      })

                  .Add(nameof(this.Fit),
                            r => r.Fit,
                            (r, v) => r.Fit = v)

                  .Add(nameof(this.HorizontalAlign),
                            r => r.HorizontalAlign,
                            (r, v) => r.HorizontalAlign = v)

                  .Add(nameof(this.VerticalAlign),
                            r => r.VerticalAlign,
                            (r, v) => r.VerticalAlign = v);
        }

        /// <summary>
        /// Suspending notifications on the layout also suspends them on its fit range, so range
        /// edits inside a scope do not raise events early.
        /// </summary>
        protected override IEnumerable<NotifySuspensionScope> PropagateSuspension()
        {
            return base.PropagateSuspension()
                       .Append(this.FitRange.BeginNotifySuspensionScope());
        }

        protected override IEnumerable<NotifySynchronizationScope> PropagateSynchronization()
        {
            return base.PropagateSynchronization()
                       .Append(this.FitRange.BeginNotifySynchronizationScope());
        }

        private void HandleFitRangeChanged(object? sender, EventArgs e)
        {
            this.OnChanged();
        }

        /// <summary>
        /// Normalized presets: x, y, width, height as fractions of the full size, so 0.9 plus a
        /// height of 0.1 ends exactly at the bottom edge.
        /// </summary>
        public static Extent FullWidthAtTop => new Extent(0, 0, 1, .1f);
        public static Extent FullWidthAtBottom => new Extent(0, .9f, 1, .1f);
        public static Extent FullHeightAtLeft => new Extent(0, 0, .1f, 1f);
        public static Extent Full => new Extent(0, 0, 1f, 1f);

        /// <summary>
        /// Resets the layout of the drawing so that the entire drawing is visible and changes its fill, if
        /// applicable, so that the underlying drawing fills the visible
        /// area
        /// </summary>
        /// <param name="drawing">The active drawing from which to derive the transform</param>
        /// <returns>A <see cref="CanvasChange"/></returns>
        public static CanvasChange ShowAll(CanvasDrawing drawing)
        {
            return FitLayout.SetFitLayout(drawing, VerticalAlign.Fit, FitLayout.Full);
        }

        /// <summary>
        /// Resets the layout of the drawing so that the entire height is visible and changes its fill, if
        /// applicable, so that the underlying drawing fills the area vertically
        /// </summary>
        /// <param name="drawing">The active drawing from which to derive the transform</param>
        /// <returns>A <see cref="CanvasChange"/></returns>
        public static CanvasChange ShowFullHeight(CanvasDrawing drawing)
        {
            // Behaves exactly like ShowAll.
            return FitLayout.ShowAll(drawing);
        }


        /// <summary>
        /// Resets the layout of the drawing so that the width of the drawing is maximized in the
        /// drawing area and aligned with the top edge of the drawing area and changes its fill, if applicable, so that
        /// the underlying drawing fills the area horizontally while maintaining its aspect ratio
        /// </summary>
        /// <param name="drawing">The active drawing from which to derive the transform</param>
        /// <returns>A <see cref="CanvasChange"/></returns>
        public static CanvasChange ShowFullWidthAtTop(CanvasDrawing drawing)
        {
            return FitLayout.SetFitLayout(drawing, VerticalAlign.Top, FitLayout.FullWidthAtTop);
        }

        /// <summary>
        /// Resets the layout of the drawing so that the width of the drawing is maximized in the
        /// drawing area and aligned with the bottom edge of the drawing area and changes its fill, if applicable, so that 
        /// the underlying drawing fills the area horizontally while maintaining its aspect ratio
        /// </summary>
        /// <param name="drawing">The active drawing from which to derive the transform</param>
        /// <returns>A <see cref="CanvasChange"/></returns>
        public static CanvasChange ShowFullWidthAtBottom(CanvasDrawing drawing)
        {
            return FitLayout.SetFitLayout(drawing, VerticalAlign.Bottom, FitLayout.FullWidthAtBottom);
        }

        /// <summary>
        /// Sets the layout of the drawing so that only <paramref name="bounds"/> (in the drawing's own
        /// units, e.g. a zoom rubber band) is visible, scaled to fill the drawing area as
        /// <see cref="ShowAll"/> does the whole drawing
        /// </summary>
        /// <param name="drawing">The drawing to zoom</param>
        /// <param name="bounds">The area of the drawing to show</param>
        /// <returns>A <see cref="CanvasChange"/></returns>
        public static CanvasChange ShowBounds(CanvasDrawing drawing, Extent bounds)
        {
            var full = drawing.Bounds;
            if (full.IsEmpty)
            {
                return CanvasChange.None;
            }

            // Normalized to the drawing's bounds, as the fit range keeps it: the left half of a
            // 400 x 200 drawing at the origin is 0, 0, 0.5, 1.
            var normalizedBounds = new Extent((bounds.X - full.X) / full.Width, (bounds.Y - full.Y) / full.Height,
                bounds.Width / full.Width, bounds.Height / full.Height);
            return FitLayout.SetFitLayout(drawing, VerticalAlign.Fit, normalizedBounds);
        }

        /// <summary>
        /// Captures the layout, shape and style before any change so the returned change can
        /// restore them as one undoable step.
        /// </summary>
        private static CanvasChange SetFitLayout(CanvasDrawing drawing, VerticalAlign vAlign, Extent normalizedBounds)
        {
            if (drawing == null)
            {
                return CanvasChange.None;
            }

            var oldLayout = drawing.Layout.ToDataObject();
            var oldShape = drawing.Shape.ToDataObject();
            var oldStyle = drawing.Style.ToDataObject();

            using (drawing.BeginNotifySuspensionScope(false))
            {
                // A drawing without a fit layout is given a new one, which replaces its previous
                // layout.
                if (drawing.Layout is not FitLayout layout)
                {
                    layout = new FitLayout();
                    drawing.Layout = layout;
                }

                // Force the source media to fill the available area.
                if (drawing.GetFill() is IHasViewport fill)
                {
                    // Resetting the fill viewport to the unit extent makes the source media cover
                    // the whole area.
                    fill.Viewport.NormalizedBounds = new Extent(1, 1);
                }

                using (layout.BeginNotifySuspensionScope(false))
                {
                    layout.Fit = Fit.Scaled;
                    layout.HorizontalAlign = HorizontalAlign.Fit;
                    layout.VerticalAlign = vAlign;
                    // The shape is reset before reading the drawing bounds so FullSize reflects
                    // the reset shape, not the previous edit.
                    drawing.ResetShape();
                    layout.FitRange.FullSize = drawing.Bounds.Size;
                    layout.FitRange.NormalizedBounds = normalizedBounds;
                }
            }

            return CanvasChange.CreateLayoutChange(drawing, oldLayout, oldShape, oldStyle);
        }

        private Fit _fit;
        private HorizontalAlign _horizontalAlign = HorizontalAlign.Center;
        private VerticalAlign _verticalAlign = VerticalAlign.Middle;
    }
}
